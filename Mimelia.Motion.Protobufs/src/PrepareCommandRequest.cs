namespace Mimelia.Motion.Protobufs {
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using Google.Protobuf;
    using Google.Protobuf.Collections;
    using Google.Protobuf.Reflection;


    internal sealed class PrepareCommandRequest : IMessage<PrepareCommandRequest>, IEquatable<PrepareCommandRequest>, IDeepCloneable<PrepareCommandRequest>, IBufferMessage {
        private static readonly MessageParser<PrepareCommandRequest> _parser = new MessageParser<PrepareCommandRequest>(() => new PrepareCommandRequest());
        private static readonly FieldCodec<Measurement> _repeated_parameters_codec = FieldCodec.ForMessage(42u, Measurement.Parser);

        private UnknownFieldSet _unknownFields;

        public const int InterfaceIdFieldNumber = 1;
        private int interfaceId_;

        public const int DeviceFieldNumber = 2;
        private int device_;

        public const int AxisFieldNumber = 3;
        private int axis_;

        public const int CommandTemplateFieldNumber = 4;
        private string commandTemplate_ = "";

        public const int ParametersFieldNumber = 5;
        private readonly RepeatedField<Measurement> parameters_ = new RepeatedField<Measurement>();

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<PrepareCommandRequest> Parser {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor {
            get { return MainReflection.Descriptor.MessageTypes[75]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PrepareCommandRequest() {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PrepareCommandRequest(PrepareCommandRequest other) : this() {
            interfaceId_ = other.interfaceId_;
            device_ = other.device_;
            axis_ = other.axis_;
            commandTemplate_ = other.commandTemplate_;
            parameters_ = other.parameters_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PrepareCommandRequest Clone() {
            return new PrepareCommandRequest(this);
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
        public int Axis {
            get { return axis_; }
            set { axis_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string CommandTemplate {
            get { return commandTemplate_; }
            set { commandTemplate_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RepeatedField<Measurement> Parameters {
            get { return parameters_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as PrepareCommandRequest);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(PrepareCommandRequest other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (InterfaceId != other.InterfaceId) return false;
            if (Device != other.Device) return false;
            if (Axis != other.Axis) return false;
            if (CommandTemplate != other.CommandTemplate) return false;
            if (!parameters_.Equals(other.parameters_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
            if (Device != 0) hash ^= Device.GetHashCode();
            if (Axis != 0) hash ^= Axis.GetHashCode();
            if (CommandTemplate.Length != 0) hash ^= CommandTemplate.GetHashCode();
            hash ^= parameters_.GetHashCode();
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
            if (Axis != 0) {
                output.WriteRawTag(24);
                output.WriteInt32(Axis);
            }
            if (CommandTemplate.Length != 0) {
                output.WriteRawTag(34);
                output.WriteString(CommandTemplate);
            }
            parameters_.WriteTo(ref output, _repeated_parameters_codec);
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
            if (Axis != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(Axis);
            }
            if (CommandTemplate.Length != 0) {
                size += 1 + CodedOutputStream.ComputeStringSize(CommandTemplate);
            }
            size += parameters_.CalculateSize(_repeated_parameters_codec);
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(PrepareCommandRequest other) {
            if (other == null) {
                return;
            }
            if (other.InterfaceId != 0) {
                InterfaceId = other.InterfaceId;
            }
            if (other.Device != 0) {
                Device = other.Device;
            }
            if (other.Axis != 0) {
                Axis = other.Axis;
            }
            if (other.CommandTemplate.Length != 0) {
                CommandTemplate = other.CommandTemplate;
            }
            parameters_.Add(other.parameters_);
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
                        Axis = input.ReadInt32();
                        break;
                    case 34:
                        CommandTemplate = input.ReadString();
                        break;
                    case 42:
                        parameters_.AddEntriesFrom(ref input, _repeated_parameters_codec);
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
