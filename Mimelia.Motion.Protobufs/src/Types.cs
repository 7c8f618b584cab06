using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Mimelia.Motion.Protobufs;

namespace Mimelia.Motion.Protobufs {
    internal sealed class LockstepStopRequest : IMessage<LockstepStopRequest>, IMessage, IEquatable<LockstepStopRequest>, IDeepCloneable<LockstepStopRequest>, IBufferMessage {
        private static readonly MessageParser<LockstepStopRequest> _parser = new MessageParser<LockstepStopRequest>(() => new LockstepStopRequest());
        private UnknownFieldSet _unknownFields;

        public const int InterfaceIdFieldNumber = 1;
        private int interfaceId_;
        public const int DeviceFieldNumber = 2;
        private int device_;
        public const int LockstepGroupIdFieldNumber = 3;
        private int lockstepGroupId_;
        public const int WaitUntilIdleFieldNumber = 4;
        private bool waitUntilIdle_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<LockstepStopRequest> Parser {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor {
            get { return MainReflection.Descriptor.MessageTypes[78]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LockstepStopRequest() {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LockstepStopRequest(LockstepStopRequest other) : this() {
            interfaceId_ = other.interfaceId_;
            device_ = other.device_;
            lockstepGroupId_ = other.lockstepGroupId_;
            waitUntilIdle_ = other.waitUntilIdle_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LockstepStopRequest Clone() {
            return new LockstepStopRequest(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int InterfaceId {
            get { return interfaceId_; }
            set { interfaceId_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int Device {
            get { return device_; }
            set { device_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int LockstepGroupId {
            get { return lockstepGroupId_; }
            set { lockstepGroupId_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool WaitUntilIdle {
            get { return waitUntilIdle_; }
            set { waitUntilIdle_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as LockstepStopRequest);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(LockstepStopRequest other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (InterfaceId != other.InterfaceId) return false;
            if (Device != other.Device) return false;
            if (LockstepGroupId != other.LockstepGroupId) return false;
            if (WaitUntilIdle != other.WaitUntilIdle) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
            if (Device != 0) hash ^= Device.GetHashCode();
            if (LockstepGroupId != 0) hash ^= LockstepGroupId.GetHashCode();
            if (WaitUntilIdle) hash ^= WaitUntilIdle.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output) {
            if (InterfaceId != 0) {
                output.WriteRawTag(8);
                output.WriteInt32(InterfaceId);
            }
            if (Device != 0) {
                output.WriteRawTag(16);
                output.WriteInt32(Device);
            }
            if (LockstepGroupId != 0) {
                output.WriteRawTag(24);
                output.WriteInt32(LockstepGroupId);
            }
            if (WaitUntilIdle) {
                output.WriteRawTag(32);
                output.WriteBool(WaitUntilIdle);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            if (InterfaceId != 0) size += 1 + CodedOutputStream.ComputeInt32Size(InterfaceId);
            if (Device != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Device);
            if (LockstepGroupId != 0) size += 1 + CodedOutputStream.ComputeInt32Size(LockstepGroupId);
            if (WaitUntilIdle) size += 1 + 1;
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(LockstepStopRequest other) {
            if (other == null) {
                return;
            }
            if (other.InterfaceId != 0) InterfaceId = other.InterfaceId;
            if (other.Device != 0) Device = other.Device;
            if (other.LockstepGroupId != 0) LockstepGroupId = other.LockstepGroupId;
            if (other.WaitUntilIdle) WaitUntilIdle = other.WaitUntilIdle;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                switch (tag) {
                    case 8:
                        InterfaceId = input.ReadInt32();
                        break;
                    case 16:
                        Device = input.ReadInt32();
                        break;
                    case 24:
                        LockstepGroupId = input.ReadInt32();
                        break;
                    case 32:
                        WaitUntilIdle = input.ReadBool();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    internal sealed class LockstepHomeRequest : IMessage<LockstepHomeRequest>, IMessage, IEquatable<LockstepHomeRequest>, IDeepCloneable<LockstepHomeRequest>, IBufferMessage {
        private static readonly MessageParser<LockstepHomeRequest> _parser = new MessageParser<LockstepHomeRequest>(() => new LockstepHomeRequest());
        private UnknownFieldSet _unknownFields;

        public const int InterfaceIdFieldNumber = 1;
        private int interfaceId_;
        public const int DeviceFieldNumber = 2;
        private int device_;
        public const int LockstepGroupIdFieldNumber = 3;
        private int lockstepGroupId_;
        public const int WaitUntilIdleFieldNumber = 4;
        private bool waitUntilIdle_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<LockstepHomeRequest> Parser {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor {
            get { return MainReflection.Descriptor.MessageTypes[79]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LockstepHomeRequest() {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LockstepHomeRequest(LockstepHomeRequest other) : this() {
            interfaceId_ = other.interfaceId_;
            device_ = other.device_;
            lockstepGroupId_ = other.lockstepGroupId_;
            waitUntilIdle_ = other.waitUntilIdle_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LockstepHomeRequest Clone() {
            return new LockstepHomeRequest(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int InterfaceId {
            get { return interfaceId_; }
            set { interfaceId_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int Device {
            get { return device_; }
            set { device_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int LockstepGroupId {
            get { return lockstepGroupId_; }
            set { lockstepGroupId_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool WaitUntilIdle {
            get { return waitUntilIdle_; }
            set { waitUntilIdle_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as LockstepHomeRequest);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(LockstepHomeRequest other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (InterfaceId != other.InterfaceId) return false;
            if (Device != other.Device) return false;
            if (LockstepGroupId != other.LockstepGroupId) return false;
            if (WaitUntilIdle != other.WaitUntilIdle) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
            if (Device != 0) hash ^= Device.GetHashCode();
            if (LockstepGroupId != 0) hash ^= LockstepGroupId.GetHashCode();
            if (WaitUntilIdle) hash ^= WaitUntilIdle.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output) {
            if (InterfaceId != 0) {
                output.WriteRawTag(8);
                output.WriteInt32(InterfaceId);
            }
            if (Device != 0) {
                output.WriteRawTag(16);
                output.WriteInt32(Device);
            }
            if (LockstepGroupId != 0) {
                output.WriteRawTag(24);
                output.WriteInt32(LockstepGroupId);
            }
            if (WaitUntilIdle) {
                output.WriteRawTag(32);
                output.WriteBool(WaitUntilIdle);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            if (InterfaceId != 0) size += 1 + CodedOutputStream.ComputeInt32Size(InterfaceId);
            if (Device != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Device);
            if (LockstepGroupId != 0) size += 1 + CodedOutputStream.ComputeInt32Size(LockstepGroupId);
            if (WaitUntilIdle) size += 1 + 1;
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(LockstepHomeRequest other) {
            if (other == null) {
                return;
            }
            if (other.InterfaceId != 0) InterfaceId = other.InterfaceId;
            if (other.Device != 0) Device = other.Device;
            if (other.LockstepGroupId != 0) LockstepGroupId = other.LockstepGroupId;
            if (other.WaitUntilIdle) WaitUntilIdle = other.WaitUntilIdle;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                switch (tag) {
                    case 8:
                        InterfaceId = input.ReadInt32();
                        break;
                    case 16:
                        Device = input.ReadInt32();
                        break;
                    case 24:
                        LockstepGroupId = input.ReadInt32();
                        break;
                    case 32:
                        WaitUntilIdle = input.ReadBool();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
