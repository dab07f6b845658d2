using System.ComponentModel;

namespace Elravex.Model
{
    /// <summary>
    /// An entry of the web resources list: a name, a description and a picture.
    /// </summary>
    public class WebRes : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public WebRes()
        {
            IsWebResSite = this is WebResSite;
        }

        public bool IsWebResSite { get; set; }

        public virtual string WebName { get; set; }

        public virtual string WebDesc { get; set; }

        public string PathData { get; set; }

        /// <summary>
        /// The picture's address; an entry drawn from PathData has none.
        /// </summary>
        public virtual string ImageData
        {
            get { return null; }
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
