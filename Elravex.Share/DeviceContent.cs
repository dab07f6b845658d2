/*
 * Models one node in a browsable tree of device content, which is either a container or an item
 * with a resource URL. Subclasses fill the children list through FetchChild and decide identity
 * through IsEqualTo. AddChild, RemoveChild and Refresh change the list under one shared lock, then
 * report the change through DeviceContentChanged and a "Child" property change. FindChild searches
 * the tree depth-first, and CreateMediaSource turns a playable item into an HTTP network source
 * for the media engine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Elravex.MediaEngine;
using Elravex.MediaEngine.Interface;
using Elravex.MediaEngine.Primitives;
using Elravex.Model;

namespace Elravex.Share
{
    public abstract class DeviceContent : INotifyPropertyChanged, IGroupKeyProvider
    {
        #region Properties
        /// <summary>
        /// The constructor sets this to an empty list, and Child returns this same list rather than
        /// a copy.
        /// </summary>
        protected IList<DeviceContent> children = null;

        private DeviceContentType _contentType;
        public DeviceContentType ContentType
        {
            get { return _contentType; }
            set { _contentType = value; NotifyPropertyChanged("ContentType"); }
        }

        public bool IsMusic { get; internal set; }
        
        private string _title;
        public string Title
        {
            get { return _title; }
            set { _title = value; NotifyPropertyChanged("Title"); }
        }

        public string Icon
        {
            get
            {
                return _contentType == DeviceContentType.CONTENT_TYPE_CONTAINER ?
                    "/Assets/Imgs/Folder.png" : "/Assets/Imgs/File.png";
            }
        }

        public string ParentPath { get; set; }

        public string Path
        {
            get
            {
                // A node with no parent path is the root and gives "/". Otherwise the title is
                // appended to the parent path: ParentPath "/Music/" and Title "Rock" give
                // "/Music/Rock/".
                return string.IsNullOrEmpty(ParentPath) ? "/" : ParentPath + Title + "/";
            }
        }

        private string _resourceURL;
        public string ResourceURL
        {
            get { return _resourceURL; }
            set { _resourceURL = value; NotifyPropertyChanged("ResourceURL"); }
        }



        public IList<DeviceContent> Child
        {
            get
            {
                return children;
            }
        }
        #endregion

        #region Contructors
        public DeviceContent()
        {
            children = new List<DeviceContent>();
        }
        #endregion

        #region Event  
        public event EventHandler<DeviceContentChangedArgs> DeviceContentChanged;
        #endregion

        #region Methods
        public DeviceContent AddChild(DeviceContent n)
        {
            lock (_lockObj)
            {
                // Duplicates are found with the subclass's IsEqualTo, not by reference. If a match
                // exists, the method returns without raising any event.
                if (children.SingleOrDefault(i => i.IsEqualTo(n)) != null)
                    return this;
                // Setting the child's ParentPath from this node's Path makes the child's own Path
                // nest under this one.
                n.ParentPath = this.Path;
                children.Add(n);
            }

            // Both notifications are raised after the lock is released, so handlers do not run
            // while it is held.
            if (DeviceContentChanged != null)
            {
                DeviceContentChanged(this, new DeviceContentChangedArgs()
                {
                    Operation = DeviceContentOperation.Add,
                    Item = n,
                    Parent = this
                });
            }

            NotifyPropertyChanged("Child");

            return this;
        }

        public DeviceContent RemoveChild(DeviceContent n)
        {
            lock (_lockObj)
            {
                // Remove matches by the list's default equality, not IsEqualTo. If the node is
                // absent, no event is raised.
                if (!children.Remove(n))
                    return this;
            }

            if (DeviceContentChanged != null)
            {
                DeviceContentChanged(this, new DeviceContentChangedArgs()
                {
                    Operation = DeviceContentOperation.Remove,
                    Item = n,
                    Parent = this
                });
            }

            NotifyPropertyChanged("Child");
            return this;
        }

        public void Refresh()
        {
            lock (_lockObj)
            {
                // FetchChild runs while the lock is held. The Monitor lock is reentrant, so a
                // FetchChild that calls AddChild synchronously on the same thread does not block
                // itself. Only the "Child" property change is raised here, not
                // DeviceContentChanged.
                children.Clear();
                FetchChild();
                NotifyPropertyChanged("Child");
            }
        }

        public DeviceContent FindChild(DeviceContent root)
        {
            // A null target returns this node. Otherwise the first match in child order, searching
            // depth-first, is returned, or null if none matches. This node itself is never tested.
            if (root == null) return this;

            if (children.Count > 0)
            {
                foreach (DeviceContent content in children)
                {
                    if (content.IsEqualTo(root))
                        return content;

                    DeviceContent found = content.FindChild(root);
                    if (found != null)
                        return found;
                }
            }

            return null;
        }

        public IMediaSource CreateMediaSource()
        {
            // Only items with a non-empty URL produce a source, and containers give null. The URL
            // is escaped before it is handed to MediaSource.
            if (ContentType == DeviceContentType.CONTENT_TYPE_ITEM && !string.IsNullOrEmpty(ResourceURL))
            {
                string escapeUrl = Uri.EscapeUriString(ResourceURL);
                return new MediaSource(Title, escapeUrl, null)
                {
                    Decoder = DecoderType.DECODER_LIBAV,
                    IsMusic = this.IsMusic,
                    SourceType = MediaSourceType.SOURCE_TYPE_NETWORK,
                    SourceSubType = MediaSourceSubType.SOURCE_SUBTYPE_HTTP
                };
            }

            return null;
        }

        public abstract void FetchChild();

        public abstract bool IsEqualTo(DeviceContent dc);
        #endregion

        #region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String propertyName)
        {
            // The local copy keeps the handler from changing between the null check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Lock
        private readonly object _lockObj = new object();
        #endregion


        /// <summary>
        /// Groups nodes by their Title.
        /// </summary>
        public string GetGroupKey()
        {
            return Title;
        }
    }
}
