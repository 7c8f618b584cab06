// Stand-in for MeSoft.MeCom (device SDK): no hardware here; written from this repo's callers.
using System;

namespace MeSoft.MeCom.PhyWrapper
{
    /// <summary>
    /// The physical link a MeCom query set talks through.
    /// </summary>
    public interface IMeComPhy
    {
    }

    /// <summary>
    /// Serial-port link to a MeCom device. This stand-in has no serial transport, so opening a
    /// port fails the way an absent device does and the port never reports open.
    /// </summary>
    public class MeComPhySerialPort : IMeComPhy, IDisposable
    {
        public bool IsOpen { get; private set; }

        public void OpenWithDefaultSettings(string portName, int baudRate)
        {
            IsOpen = false;
            throw new Core.ComCommandException($"No MeCom device on {portName}: this build has no TEC controller link.");
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
