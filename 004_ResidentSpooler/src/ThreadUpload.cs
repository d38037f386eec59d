using System;
using System.IO;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;
using NetUpload;
using Go2PDFCommon;
using System.Windows.Forms;

namespace ResidentSpooler
{
    class UploadInfo
    {
        public string filepath = null;
        public Dictionary<string, string> options = null;
    }
    
    /// <summary>
    /// A single consumer thread runs Start. EnqueueFile may be called from any thread and wakes it
    /// through m_waitLock.
    /// </summary>
    class ThreadUpload
    {
        private MainProgram m_mainProgram = null;
        private IFileUploader m_uploader = null;
        private Object m_waitLock = new object();
        private Queue<UploadInfo> m_fileQueue = new Queue<UploadInfo>();
        
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="program">Main program for notification.</param>
        public ThreadUpload(MainProgram program)
        {
            m_mainProgram = program;
        }
        
        /// <summary>
        /// Set the uploader Object.
        /// </summary>
        /// <param name="uploader">Object that can upload a document.</param>
        public void SetUploader(IFileUploader uploader)
        {
            m_uploader = uploader;
        }
        
        /// <summary>
        /// Enqueue a file to upload.
        /// </summary>
        /// <param name="filepath">Path of file.</param>
        /// <param name="displayName">Name of file for display.</param>
        public void EnqueueFile(string filepath, string displayName)
        {
            EnqueueFile(filepath, displayName, null);
        }

        /// <summary>
        /// Enqueue a file to upload.
        /// </summary>
        /// <param name="filepath">Path of file.</param>
        /// <param name="displayName">Name of file for display.</param>
        /// <param name="options">Options contained in upload info.</param>
        public void EnqueueFile(string filepath, string displayName, Dictionary<string, string> options)
        {
            // The file is announced before it is queued, so it shows up even while the worker is
            // busy.
            m_mainProgram.NotifyFileAdded(filepath, displayName);
            
            lock (m_waitLock)
            {
                UploadInfo upInfo = new UploadInfo();
                upInfo.filepath = filepath;
                upInfo.options = options;

                m_fileQueue.Enqueue(upInfo);
                // PulseAll wakes the worker if it is blocked in Monitor.Wait.
                Monitor.PulseAll(m_waitLock);
            }
        }
        
        /// <summary>
        /// Runs forever and does not return, so it must be called on its own thread. SetUploader
        /// must be called before the first file is dequeued.
        /// </summary>
        public void Start()
        {
            while (true)
            {
                // wait for an element
                Monitor.Enter(m_waitLock);
                // The count is checked under the lock so that a pulse sent before Wait is not
                // lost. The second check covers a wake-up that finds the queue empty.
                if (m_fileQueue.Count == 0)
                    Monitor.Wait(m_waitLock);
                    
                // if we have something to upload
                if (m_fileQueue.Count > 0)
                {
                    UploadInfo upInfo = m_fileQueue.Dequeue();
                    string filepath = upInfo.filepath;
                    Dictionary<string, string> options = upInfo.options;

                    // NotifyFileStarted is called while the lock is still held, so it must not
                    // enqueue from this thread or take locks that other enqueuers hold.
                    m_mainProgram.NotifyFileStarted(filepath);
                    // The lock is released before the upload so that producers can keep
                    // enqueueing. When the queue is empty, the lock is released by Wait and then
                    // taken back.
                    Monitor.Exit(m_waitLock);
                    
                    try
                    {
                        m_uploader.UploadFile(filepath, m_mainProgram, options);
                        m_mainProgram.NotifyFileComplete(filepath);
                    }
                    catch (Exception e)
                    {
                        m_mainProgram.NotifyFileError(filepath);
                        MainProgram.LogError(e);
                    }
                    
                    if (m_mainProgram.ShowNotifyUploadQueueEmpty)
                    {
                        // The count is read without the lock, so a file enqueued at the same
                        // moment may still trigger the empty-queue notice.
                        if (m_fileQueue.Count == 0)
                            m_mainProgram.NotifyUploadQueueEmpty();
                    }
                }
            }
        }
    }
}
