// Stand-in for MeSoft.MeCom (device SDK): no hardware here; written from this repo's callers.
using System;
using MeSoft.MeCom.PhyWrapper;

namespace MeSoft.MeCom.Core
{
    /// <summary>
    /// Raised when a MeCom command gets no valid answer from the device.
    /// </summary>
    public class ComCommandException : Exception
    {
        public ComCommandException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Sends queries over a physical link to the device at a given address.
    /// </summary>
    public class MeComQuerySet
    {
        private readonly IMeComPhy _phy;
        private byte _defaultDeviceAddress;
        private bool _isReady;

        public MeComQuerySet(IMeComPhy phy)
        {
            _phy = phy;
        }

        public void SetDefaultDeviceAddress(byte address)
        {
            _defaultDeviceAddress = address;
        }

        public void SetIsReady(bool isReady)
        {
            _isReady = isReady;
        }

        /// <summary>
        /// Every query needs a device on the link; there is none here, so each one fails as an
        /// unanswered command.
        /// </summary>
        internal ComCommandException NoAnswer(byte? address)
        {
            return new ComCommandException($"No answer from MeCom device {address ?? _defaultDeviceAddress}: no TEC controller is connected.");
        }
    }

    /// <summary>
    /// The basic MeCom commands: identification, reset and parameter reads/writes by id and
    /// instance.
    /// </summary>
    public class MeComBasicCmd
    {
        private readonly MeComQuerySet _querySet;

        public MeComBasicCmd(MeComQuerySet querySet)
        {
            _querySet = querySet;
        }

        public void ResetDevice(byte? address)
        {
            throw _querySet.NoAnswer(address);
        }

        public string GetIdentString()
        {
            throw _querySet.NoAnswer(null);
        }

        public int GetINT32Value(byte? address, ushort parameterId, byte parameterInstance)
        {
            throw _querySet.NoAnswer(address);
        }

        public void SetINT32Value(byte? address, ushort parameterId, byte parameterInstance, int value)
        {
            throw _querySet.NoAnswer(address);
        }

        public float GetFloatValue(byte? address, ushort parameterId, byte parameterInstance)
        {
            throw _querySet.NoAnswer(address);
        }

        public void SetFloatValue(byte? address, ushort parameterId, byte parameterInstance, float value)
        {
            throw _querySet.NoAnswer(address);
        }

        public double GetDoubleValue(byte? address, ushort parameterId, byte parameterInstance)
        {
            throw _querySet.NoAnswer(address);
        }

        public void SetDoubleValue(byte? address, ushort parameterId, byte parameterInstance, double value)
        {
            throw _querySet.NoAnswer(address);
        }

        public void GetLimits(byte? address, ushort parameterId, byte parameterInstance, out double min, out double max)
        {
            min = double.NaN;
            max = double.NaN;
            throw _querySet.NoAnswer(address);
        }
    }
}
