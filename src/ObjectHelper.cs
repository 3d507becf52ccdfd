/*
 * Data holders with public fields and no behaviour: a web site's name, path and app pool; database
 * connection details; a deleted document's id and file name; and an order record.
 */
using System;

namespace SkylinePurge
{
    public class ObjectHelper
    {
        public class WebSite
        {
            public string Name;
            /// <summary>
            /// The site folder whose bin subfolder the other helpers check for the library DLL.
            /// </summary>
            public string Path;
            public string AppPool;
        }

        public class SqlDatabase
        {
            public string Server;
            public string DatabaseName;
            public string Username;
            public string Password;
            public string ConnectionString;
        }

        public class DeletedDocument
        {
            public Guid DocumentId;
            public string Filename;
        }
        
        public class Order
        {
            public Guid OrderId;
            public string FileName;
            public DateTime OrderDate;
            public string Portal;
            public string Status;
        }
    }
}
