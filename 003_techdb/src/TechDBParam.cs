/*
 * Holds a name string and a value string as properties, both null until set.
 */
namespace techdb
{
    public class TechDBParam
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
