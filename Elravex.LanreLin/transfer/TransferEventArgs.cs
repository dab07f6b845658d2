/*
 * Carries one transfer update from the web server to its subscribers: the transfer type and
 * status, any exception, the file name and folder, byte counts and progress. The transfer page
 * reads only status.
 */
using System;

namespace Elravex.LanreLin.transfer
{
    public class TransferEventArgs : EventArgs
    {
        public TransferType Type
        {
            get;
            set;
        }
        public TransferStatus status
        {
            get;
            set;
        }
        public Exception ex
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        public string FolderPath
        {
            get;
            set;
        }
        /// <summary>
        /// As uint values, the byte counts top out at just under 4 GiB.
        /// </summary>
        public uint FileLen
        {
            get;
            set;
        }

        public uint TransferSize
        {
            get;
            set;
        }
        public float Progress
        {
            get;
            set;
        }
    }
}
