/*
 * Holds an ID, a file path and a double time value, through plain get/set properties with no
 * validation or change notification.
 */
namespace pelroVo.Models
{
    public class Thumbnail
    {
        private string mID;
        private string mPath;
        private double mTime;

        public string ID
        {
            get => mID;
            set => mID = value;
        }

        public string Path
        {
            get => mPath;
            set => mPath = value;
        }

        public double Time
        {
            get => mTime;
            set => mTime = value;
        }
    }
}
