/*
 * Runs an embedded HTTP server and exposes its address and status as bindable properties. The
 * constructor creates the web and media folders if they are missing, then builds a composite
 * request handler from file-manager, upload and web-file handlers. startServer creates one
 * WebServer, held in a static field, that passes every request to that composite handler. Server
 * status changes and the computed URL are marshalled to the UI dispatcher before PropertyChanged
 * is raised. Changing the port stops and restarts the server on the new port.
 */
using Elravex.HttpServer;
using Elravex.Utils;
using System;
using System.ComponentModel;
using System.Net.Sockets;
using Windows.Networking.Connectivity;

namespace Elravex.LanreLin.transfer
{
    public class ElravexWebServer : INotifyPropertyChanged
    {
        /// <summary>
        /// Subscriptions are forwarded to the upload handler. That handler is created in the
        /// constructor, so handlers added afterwards reach it.
        /// </summary>
        public event TransferStatusUpdate TransferStatusChanged
        {
            add
            {
                if (mTransferHandler != null)
                {
                    mTransferHandler.TransferEvent += value;
                }
            }
            remove
            {
                if (mTransferHandler != null)
                {
                    mTransferHandler.TransferEvent -= value;
                }
            }
        }
        /// <summary>
        /// Static, so all instances share one running server, and startServer builds a new one only
        /// after stopServer has cleared this field.
        /// </summary>
        private static WebServer _server;
        /// <summary>
        /// web服务器根目录
        /// </summary>
        private String m_web_root;
        /// <summary>
        /// 媒体根目录
        /// </summary>
        private String m_media_root;
        /// <summary>
        /// 服务器开放端口
        /// </summary>
        private ushort m_server_port = (ushort)AppSetting.Instance.HttpServerPort;
        private ElravexWebServerHandler m_handler;

        public ushort port
        {
            get { return m_server_port; }
            set
            {
                // A port of zero is ignored. Any other value recomputes the URL and restarts the
                // server at once.
                if (value > 0)
                {
                    m_server_port = value;
                    setServerUrl();
                    reset();
                }
            }
        }

        private String _severUrl;

        public String ServerUrl
        {
            get
            {
                return _severUrl;
            }

            set
            {
                _severUrl = value;
                NotifyPropertyChanged("ServerUrl");
            }
        }

        private WebServerStatus _serverStatus;

        public WebServerStatus ServerStatus
        {
            get
            {
                return _serverStatus;
            }

            set
            {
                _serverStatus = value;
                NotifyPropertyChanged("ServerStatus");
            }
        }

        public ElravexWebServer()
        {
            ServerStatus = WebServerStatus.Stopped;
            initial();
        }

        /// <summary>
        /// The folders must exist before the handlers that use them as roots are built. The upload
        /// handler is also kept in mTransferHandler for the transfer event and StopAllTransfer.
        /// </summary>
        private void initial()
        {
            m_handler = new ElravexWebServerHandler();
            m_web_root = AppSetting.Instance.WebRoot;
            m_media_root = AppSetting.Instance.WebMediaRoot;
            bool bFolderExists;
            // 配置web文件路径
            bFolderExists = FileManager.isFolderExists(this.m_web_root);
            if (!bFolderExists)
            {
                FileManager.createFolder(this.m_web_root);
            }
            // 配置媒体文件路径
            bFolderExists = FileManager.isFolderExists(this.m_media_root);
            if (!bFolderExists)
            {
                FileManager.createFolder(this.m_media_root);
            }
            m_handler.addHandler(new FileManagerHandler(m_media_root));
            mTransferHandler = new UploadHandler(m_media_root);
            m_handler.addHandler(mTransferHandler);
            m_handler.addHandler(new WebFileHandler(m_web_root));

        }

        private void setServerUrl()
        {
            String serverUrl_ = null;
            var icps = NetworkInformation.GetHostNames();
            foreach (var item in icps)
            {
                if (item.IPInformation.NetworkAdapter.IanaInterfaceType == 71)
                {
                    serverUrl_ = "http://" + item.CanonicalName + ":" + m_server_port;
                    Singleton<Log>.Instance.WriteLog("get server url {0}", serverUrl_);
                    break;
                }
            }
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                // If no wireless address was found, ServerUrl keeps its previous value.
                if (serverUrl_ != null)
                {
                    ServerUrl = serverUrl_;
                }
            });


        }

        public void startServer()
        {

            // Construction errors are only logged. _server then stays null and ServerStatus is not
            // changed.
            try
            {
                if (_server == null)
                {
                    setServerUrl();
                    _server = new WebServer(m_server_port, new RequestServicer(m_handler.ServiceRequest));
                    _server.StatusChanged += server_StatusChanged;
                }
            }

            catch (Exception ex)
            {
                Singleton<Log>.Instance.WriteLog(ex.ToString());
            }
            if (mTransferHandler != null)
            {
                mTransferHandler.StopAllTransfer();
            }
        }

        private void server_StatusChanged(object sender, WebServerStatusChangedEventArgs e)
        {
            // WebServer may raise this off the UI thread, so the bound property is set on the
            // dispatcher.
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                ServerStatus = e.Status;
            });
        }

        public void stopServer()
        {

            if (_server != null)
            {
                if (mTransferHandler != null)
                {
                    mTransferHandler.StopAllTransfer();
                }

                // Transfers are stopped before cleanup. Clearing the field lets the next
                // startServer build a fresh server.
                _server.cleanup();
                _server = null;
                GC.Collect();
            }
        }

        /// <summary>
        /// 重启服务器
        /// </summary>
        public void reset()
        {
            // Stopping first releases the old server, so startServer sees null and builds one on
            // the current port.
            stopServer();
            startServer();

        }


        #region INotifyPropertyChanged接口实现
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            // Nothing is raised when there are no subscribers.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
        private UploadHandler mTransferHandler;
    }
}
