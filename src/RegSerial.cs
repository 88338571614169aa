namespace PastelV17Migration.scsJService
{
    // The licence web service's answer to GetRegSerial2, with the one member that Migration reads.
    public class RegSerial
    {
        public string AuthCode { get; set; }
    }
}
