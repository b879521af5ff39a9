/*
 * Defines a record that pairs a local path, server path text, a file name, a font name and a code
 * page, plus a list wrapper that only appends records.
 */
using System;
using System.Collections.Generic;

namespace Common
{
    public class EudcListItem
    {
        public string LocalPath;
        public string ServerPaths;
        public string EudcFile;
        public string TFont;
        public int CP;
        public Object anyObject;

        /// <summary>
        /// The default record uses empty strings, the font name SystemDefaultEUDCFont and code page
        /// 932, so no string field starts out null.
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
        /// <summary>
        /// anyObject is not assigned here, so it keeps its default null.
        /// </summary>
        public EudcListItem(String iLocalPath, String iServerPaths, String iEudcFile, String iTFont, int iCP)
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
}
