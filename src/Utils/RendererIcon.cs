/*
 * Plain data holder linking a renderer model name and number to an icon string; it contains no
 * lookup logic, and all three properties start null.
 */
namespace DMCStack.Utils
{
    public class RendererIcon
    {
        private string _modelName;
        private string _modelNumber;
        private string _icon;

        public string ModelName
        {
            get { return _modelName; }
            set { _modelName = value; }
        }

        public string ModelNumber
        {
            get { return _modelNumber; }
            set { _modelNumber = value; }
        }

        public string Icon
        {
            get { return _icon; }
            set { _icon = value; }
        }

        public RendererIcon()
        {
        }
    }
}
