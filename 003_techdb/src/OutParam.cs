/*
 * Pairs an integer id with a name, both set by the constructor.
 */
namespace techdb
{
    public class OutParam
    {
        public int id;
        public string name;

        public OutParam(int id, string name)
        {
            this.id = id;
            this.name = name;
        }
    }
}
