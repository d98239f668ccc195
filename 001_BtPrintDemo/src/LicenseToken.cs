namespace BtPrintDemo
{
    // 授权记录（data/license.dat，经 ConfigCrypto 加密的 JSON）。
    public sealed class LicenseToken
    {
        public int Version = 1;         // 记录格式，LicenseGuard 只认 1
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
