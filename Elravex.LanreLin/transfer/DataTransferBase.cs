using System.Windows;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;
using System.Windows.Threading;

namespace Elravex.LanreLin.transfer
{
    /// <summary>
    /// transfer status
    /// </summary>
    public enum TransferStatus
    {
        /// <summary>
        /// this transfer hasn't been started yet
        /// </summary>
        TRS_NOT_START = 0,

        /// <summary>
        /// transfer task being intialized
        /// </summary>
        TRS_BEGIN,

        /// <summary>
        /// transfer task in progress
        /// </summary>
        TRS_INPROGRESS,

        /// <summary>
        /// transfer had done successfully
        /// </summary>
        TRS_SUCCESS,

        /// <summary>
        /// this transfer task had been cancelled
        /// </summary>
        TRS_CANCEL,

        /// <summary>
        /// transfer failed
        /// </summary>
        TRS_FAILED,
    }


    /// <summary>
    /// transfer task type
    /// </summary>
    public enum TransferType
    {
        /// <summary>
        /// upload task
        /// </summary>
        TRS_UPLOAD,

        /// <summary>
        /// download task
        /// </summary>
        TRS_DOWNLOAD
    }

    /// <summary>
    /// transfer status update handler, if update status to ui thread, please call method in Dispatcher
    /// </summary>
    /// <param name="args"></param>
    public delegate void TransferStatusUpdate(TransferEventArgs args);
}
