/*
 * Lists the printer modes as an internal enum.
 */
using System.Web.Script.Serialization;

namespace CashierTerminal
{
    internal enum CashierPrinterMode
    {
        /// <summary>
        /// Zero, so a default-initialized mode reads as None.
        /// </summary>
        None = 0,
        Windows,
        Network,
        Serial
    }
}
