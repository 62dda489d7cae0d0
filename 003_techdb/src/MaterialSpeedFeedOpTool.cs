/*
 * Holds one tool's 1-based list position and its name.
 */
namespace techdb
{
    public class MaterialSpeedFeedOpTool
    {
        public int ID {
            get;
            set;
        }

        public string ToolName {
            get;
            set;
        }
    }
}
