namespace techdb
{
    /// <summary>
    /// One culture's names as the interface lists them; LCID is the number as text.
    /// </summary>
    public class SystemCultureInfo
    {
        public string DisplayName { get; set; }
        public string EnglishName { get; set; }
        public string LCID { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
        public string TwoLetterISOLanguageName { get; set; }
        public string ThreeLetterISOLanguageName { get; set; }
    }
}
