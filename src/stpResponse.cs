namespace SingleTouchAPITestClient
{
    /// <summary>
    /// The STP gateway's reply. LogMessages and InfoMessages mark line breaks with "&lt;br/&gt;".
    /// </summary>
    public class stpResponse
    {
        public int StatusCode { get; set; }
        public string LogMessages { get; set; }
        public string InfoMessages { get; set; }
    }
}
