namespace Mimelia.Motion.Protobufs {
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using Google.Protobuf;
    using Google.Protobuf.Collections;
    using Google.Protobuf.Reflection;


    internal sealed class LockstepEnableRequest : IMessage<LockstepEnableRequest>, IEquatable<LockstepEnableRequest>, IDeepCloneable<LockstepEnableRequest>, IBufferMessage {
        private static readonly MessageParser<LockstepEnableRequest> _parser = new MessageParser<LockstepEnableRequest>(() => new LockstepEnableRequest());
        private static readonly FieldCodec<int> _repeated_axes_codec = FieldCodec.ForInt32(34u);

        private UnknownFieldSet _unknownFields;

        public const int InterfaceIdFieldNumber = 1;
        private int interfaceId_;

        public const int DeviceFieldNumber = 2;
        private int device_;

        public const int LockstepGroupIdFieldNumber = 3;
        private int lockstepGroupId_;

        public const int AxesFieldNumber = 4;
        private readonly RepeatedField<int> axes_ = new RepeatedField<int>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<LockstepEnableRequest> Parser {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor {
            get { return MainReflection.Descriptor.MessageTypes[76]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LockstepEnableRequest() {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LockstepEnableRequest(LockstepEnableRequest other) : this() {
            interfaceId_ = other.interfaceId_;
            device_ = other.device_;
            lockstepGroupId_ = other.lockstepGroupId_;
            axes_ = other.axes_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LockstepEnableRequest Clone() {
            return new LockstepEnableRequest(this);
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
        public RepeatedField<int> Axes {
            get { return axes_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as LockstepEnableRequest);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(LockstepEnableRequest other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (InterfaceId != other.InterfaceId) return false;
            if (Device != other.Device) return false;
            if (LockstepGroupId != other.LockstepGroupId) return false;
            if (!axes_.Equals(other.axes_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
            if (Device != 0) hash ^= Device.GetHashCode();
            if (LockstepGroupId != 0) hash ^= LockstepGroupId.GetHashCode();
            hash ^= axes_.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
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
            axes_.WriteTo(ref output, _repeated_axes_codec);
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            if (InterfaceId != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(InterfaceId);
            }
            if (Device != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(Device);
            }
            if (LockstepGroupId != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(LockstepGroupId);
            }
            size += axes_.CalculateSize(_repeated_axes_codec);
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(LockstepEnableRequest other) {
            if (other == null) {
                return;
            }
            if (other.InterfaceId != 0) {
                InterfaceId = other.InterfaceId;
            }
            if (other.Device != 0) {
                Device = other.Device;
            }
            if (other.LockstepGroupId != 0) {
                LockstepGroupId = other.LockstepGroupId;
            }
            axes_.Add(other.axes_);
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
                    case 34:
                        axes_.AddEntriesFrom(ref input, _repeated_axes_codec);
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
namespace Mimelia.Motion.Protobufs {
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using Google.Protobuf;
    using Google.Protobuf.Reflection;


    internal sealed class LockstepDisableRequest : IMessage<LockstepDisableRequest>, IEquatable<LockstepDisableRequest>, IDeepCloneable<LockstepDisableRequest>, IBufferMessage {
        private static readonly MessageParser<LockstepDisableRequest> _parser = new MessageParser<LockstepDisableRequest>(() => new LockstepDisableRequest());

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
        public static MessageParser<LockstepDisableRequest> Parser {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor {
            get { return MainReflection.Descriptor.MessageTypes[77]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LockstepDisableRequest() {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LockstepDisableRequest(LockstepDisableRequest other) : this() {
            interfaceId_ = other.interfaceId_;
            device_ = other.device_;
            lockstepGroupId_ = other.lockstepGroupId_;
            waitUntilIdle_ = other.waitUntilIdle_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LockstepDisableRequest Clone() {
            return new LockstepDisableRequest(this);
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
            return Equals(other as LockstepDisableRequest);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(LockstepDisableRequest other) {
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
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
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
            if (InterfaceId != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(InterfaceId);
            }
            if (Device != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(Device);
            }
            if (LockstepGroupId != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(LockstepGroupId);
            }
            if (WaitUntilIdle) {
                size += 1 + 1;
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(LockstepDisableRequest other) {
            if (other == null) {
                return;
            }
            if (other.InterfaceId != 0) {
                InterfaceId = other.InterfaceId;
            }
            if (other.Device != 0) {
                Device = other.Device;
            }
            if (other.LockstepGroupId != 0) {
                LockstepGroupId = other.LockstepGroupId;
            }
            if (other.WaitUntilIdle) {
                WaitUntilIdle = other.WaitUntilIdle;
            }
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
