namespace EvreNia.FluxPrograming
{
    /// <summary>
    /// One lexed piece of script text with its type and its line and column.
    /// </summary>
    public class Token
    {
        public TokenType Type { get; set; }
        public string Value { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
    }
}
