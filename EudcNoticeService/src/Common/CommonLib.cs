/*
 * Shared data types for the font notice service. EudcListItem describes one watched local file and
 * the details sent to clients about it. EudcList is the container the service reads from XML and
 * walks when it sends replies. ClassFileInfo passes a mode number and a text to whatever handlers
 * have subscribed to OnTrance.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.Security.Principal;

namespace Common
{
    public class EudcListItem
    {
        public string LocalPath;
        public string ServerPaths;
        public string EudcFile;
        public string TFont;
        public int CP;
        /// <summary>
        /// The five-argument constructor does not set this, so it stays null there; the service
        /// stores each item's FileSystemWatcher here.
        /// </summary>
        public object anyObject = null;

        /// <summary>
        /// XmlSerializer uses these defaults before it fills fields from the file: empty paths, the
        /// system default font name and CP 932.
        /// </summary>
        public EudcListItem()
        {
            LocalPath = "";
            ServerPaths = "";
            EudcFile = "";
            TFont = "SystemDefaultEUDCFont";
            CP = 932;
            anyObject = null;
        }
        public EudcListItem(string iLocalPath, string iServerPaths, string iEudcFile, string iTFont, int iCP)
        {
            LocalPath = iLocalPath;
            ServerPaths = iServerPaths;
            EudcFile = iEudcFile;
            TFont = iTFont;
            CP = iCP;
        }
    }

    public class EudcList
    {
        public List<EudcListItem> item;
        public EudcList()
        {
            item = new List<EudcListItem>();
        }
        public void Add(EudcListItem iItem)
        {
            item.Add(iItem);
        }
    }


    public class ClassFileInfo : System.MarshalByRefObject
    {
        public class ClassFileInfoEventArg : System.EventArgs
        {
            private int m_mode;
            public int Mode { get { return m_mode; } set { m_mode = value; } }
            private string m_argString = "";
            public string ArgString { get { return m_argString; } set { m_argString = value; } }
            public ClassFileInfoEventArg(int iMode, string argString)
            {
                m_mode = iMode;
                m_argString = argString;
            }
        }

        public delegate void CallEventHandler(ClassFileInfoEventArg e);
        private CallEventHandler CallEvent;
        public event CallEventHandler OnTrance
        {
            // Synchronized locks the instance during add and remove, so handlers subscribed from
            // different threads are not lost.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { CallEvent += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { CallEvent -= value; }
        }

        /// <summary>
        /// Calls every subscribed handler in turn on the caller's thread; with no subscribers it
        /// does nothing.
        /// </summary>
        public void DataTrance(int iMode, string argString)
        {
            if (CallEvent != null)
            {
                CallEvent(new ClassFileInfoEventArg(iMode, argString));
            }
        }
    }


}
