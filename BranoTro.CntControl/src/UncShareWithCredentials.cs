using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BranoTro.CntControl
{
    /// <summary>
    /// Connects to a network share (\\host\share) with the given user and password for as long as the object lives
    /// (WNetAddConnection2); Dispose drops the connection. A failed connection throws a Win32Exception.
    /// </summary>
    public class UncShareWithCredentials : IDisposable
    {
        private const int RESOURCETYPE_DISK = 1;
        private const int CONNECT_TEMPORARY = 4;
        private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

        private readonly string _uncPath;
        private bool _connected;

        public UncShareWithCredentials(string uncPath, string userName, string password)
        {
            _uncPath = uncPath.TrimEnd('\\');
            var resource = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = _uncPath };
            int result = WNetAddConnection2(resource, password, userName, CONNECT_TEMPORARY);
            if (result == ERROR_SESSION_CREDENTIAL_CONFLICT)
            {
                // An earlier connection to the same share with other credentials: drop it and connect again.
                WNetCancelConnection2(_uncPath, 0, true);
                result = WNetAddConnection2(resource, password, userName, CONNECT_TEMPORARY);
            }
            if (result != 0)
            {
                throw new Win32Exception(result, string.Format("Connection to {0} failed: {1}", _uncPath, new Win32Exception(result).Message));
            }
            _connected = true;
        }

        public void Dispose()
        {
            if (_connected)
            {
                _connected = false;
                WNetCancelConnection2(_uncPath, 0, true);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);
    }
}
