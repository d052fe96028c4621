/*
 * Pairs a high and a low mode number, printed as "Hi.Lo", for example "2.1".
 */
namespace FiscalServiceCommon.Devices
{
    public struct FiscalMode
    {
        public int Hi;
        public int Lo;
        public override string ToString()
        {
            return string.Format("{0}.{1}", this.Hi, this.Lo);
        }
    }
}
