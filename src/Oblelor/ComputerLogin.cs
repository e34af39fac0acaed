namespace Oblelor
{
    /// <summary>
    /// What a till sends (as JSON) when it connects: its name, fingerprint, point of sale, store
    /// and program version.
    /// </summary>
    public class ComputerLogin
    {
        public string ComputerName { get; set; }
        public string FingerPrint { get; set; }
        public int IdPos { get; set; }
        public int IdStore { get; set; }
        public string Version { get; set; }

        public override string ToString() => $"{ComputerName} ({FingerPrint})";
    }
}
