namespace BtPrintDemo
{
    // 授权记录（data/license.dat，经 ConfigCrypto 加密的 JSON）。
    public sealed class LicenseToken
    {
        /// <summary>
        /// Nothing sets Version; LicenseGuard rejects a record whose Version is not 1.
        /// </summary>
        public int Version = 1;
        public string LicenseId;
        public string MachineCode;
        public string TrialStartedAt;
        public string Expire;           // yyyy-MM-dd
        public string LicenseType;
        public string Status;
        public string Server;
        public string IssuedAt;
        public string ServerTime;
        public bool Licensed;
        public bool Lifetime;
        public bool Trial;
    }
}
