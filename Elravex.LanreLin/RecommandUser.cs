/*
 * A serializable recommended-user record whose avatar, name and follower count map to the
 * "avatar", "name" and "followers_count" keys, plus a selection flag that starts true and raises
 * PropertyChanged on every assignment.
 */
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Elravex.LanreLin
{
    [DataContractAttribute]
    public class RecommandUser : INotifyPropertyChanged
    {
        [DataMemberAttribute(Name="avatar")]
        public string Avatar { get; set; }

        [DataMemberAttribute(Name = "name")]
        public string Name { get; set; }

        [DataMemberAttribute(Name = "followers_count")]
        public string FansCount { get; set; }

        private bool _isSelected = true;

        /// <summary>
        /// With no Name given, this member is serialized under "IsSelected", and
        /// EmitDefaultValue=true keeps a false value in the output.
        /// </summary>
        [DataMemberAttribute(EmitDefaultValue=true)]
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }

        public RecommandUser()
        {
            IsSelected = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            // The handler is copied first so that a subscriber removed after the null check cannot
            // leave a null delegate to be invoked.
            PropertyChangedEventHandler handler = PropertyChanged;
            if(null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
