/*
 * Defines three protocol buffer message types: a request with three int32 identifiers and a list
 * of strings, an event with four int32 fields, and a request with an enum, two strings, two int32
 * values and a bool. All three work the same way. Callers set properties, then WriteTo and
 * CalculateSize encode only the fields that differ from their zero or empty default. Parser or
 * MergeFrom decodes bytes back by switching on each wire tag. Tags that are not recognized are
 * kept in _unknownFields, so they survive a decode and re-encode. Each class finds its schema by a
 * fixed index into MainReflection.Descriptor.MessageTypes.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Mimelia.Motion.Protobufs {
  /// <summary>
  /// Message with three int32 values and a repeated string field, numbered 1 to 4 on the wire.
  /// </summary>
  internal sealed class StreamGenericCommandBatchRequest : pb::IMessage<StreamGenericCommandBatchRequest>, pb::IBufferMessage {
    /// <summary>
    /// Holds fields read from input whose tags no case below handles. It is null until such a field
    /// is read or merged, and it is written back after the known fields so re-encoding keeps them.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    public StreamGenericCommandBatchRequest() {
    }

    /// <summary>
    /// Copies the three integers by value and gives the copy its own Batch list through Clone.
    /// Adding to or removing from one message's list therefore does not change the other's.
    /// </summary>
    public StreamGenericCommandBatchRequest(StreamGenericCommandBatchRequest other) : this() {
      interfaceId_ = other.interfaceId_;
      device_ = other.device_;
      streamId_ = other.streamId_;
      batch_ = other.batch_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    /// <summary>
    /// Returns a copy built by the copy constructor; see that constructor for what is copied.
    /// </summary>
    public StreamGenericCommandBatchRequest Clone() {
      return new StreamGenericCommandBatchRequest(this);
    }

    /// <summary>Field number for the "interface_id" field.</summary>
    public const int InterfaceIdFieldNumber = 1;
    private int interfaceId_;
    /// <summary>
    /// Zero is the default and is never encoded, so a receiver cannot tell an explicit 0 from an
    /// unset value. The same holds for Device and StreamId.
    /// </summary>
    public int InterfaceId {
      get { return interfaceId_; }
      set {
        interfaceId_ = value;
      }
    }

    /// <summary>Field number for the "device" field.</summary>
    public const int DeviceFieldNumber = 2;
    private int device_;
    public int Device {
      get { return device_; }
      set {
        device_ = value;
      }
    }

    /// <summary>Field number for the "stream_id" field.</summary>
    public const int StreamIdFieldNumber = 3;
    private int streamId_;
    public int StreamId {
      get { return streamId_; }
      set {
        streamId_ = value;
      }
    }

    /// <summary>Field number for the "batch" field.</summary>
    public const int BatchFieldNumber = 4;
    /// <summary>
    /// Codec for Batch entries, built with tag 34, which is (field 4 &lt;&lt; 3) | wire type 2
    /// (length-delimited): 4 * 8 + 2 = 34. Each string is written as its own tagged,
    /// length-prefixed record.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_batch_codec
        = pb::FieldCodec.ForString(34);
    /// <summary>
    /// Readonly and never null. Callers change the contents through Batch instead of replacing the
    /// list, which is why Batch has no setter.
    /// </summary>
    private readonly pbc::RepeatedField<string> batch_ = new pbc::RepeatedField<string>();
    public pbc::RepeatedField<string> Batch {
      get { return batch_; }
    }

    public override bool Equals(object other) {
      return Equals(other as StreamGenericCommandBatchRequest);
    }

    /// <summary>
    /// Compares field by field. Batch must match element by element in the same order, and the
    /// unknown fields must also match, so inputs that differ only in unrecognized fields decode to
    /// unequal messages.
    /// </summary>
    public bool Equals(StreamGenericCommandBatchRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (InterfaceId != other.InterfaceId) return false;
      if (Device != other.Device) return false;
      if (StreamId != other.StreamId) return false;
      if(!batch_.Equals(other.batch_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Starts at 1 and XORs in each non-zero field, so messages that Equals treats as equal get the
    /// same hash. Because XOR ignores order, swapping the InterfaceId and Device values yields the
    /// same hash.
    /// </summary>
    public override int GetHashCode() {
      int hash = 1;
      if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
      if (Device != 0) hash ^= Device.GetHashCode();
      if (StreamId != 0) hash ^= StreamId.GetHashCode();
      hash ^= batch_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    /// <summary>
    /// Produces JSON text through the library's diagnostic formatter, for logs and debugging.
    /// </summary>
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>
    /// Hands off to the buffer-based path, which ends in InternalWriteTo below.
    /// </summary>
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    /// <summary>
    /// Writes the fields in ascending field-number order, each as a one-byte tag followed by a
    /// varint. Tags 8, 16 and 24 are fields 1, 2 and 3 shifted left by three with wire type 0. For
    /// example, InterfaceId = 300 is written as byte 8 followed by the two varint bytes of 300. Any
    /// change here must be mirrored in CalculateSize so the byte counts agree.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (InterfaceId != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(InterfaceId);
      }
      if (Device != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(Device);
      }
      if (StreamId != 0) {
        output.WriteRawTag(24);
        output.WriteInt32(StreamId);
      }
      // Writes one tag-34 record per string, empty strings included; an empty list writes nothing.
      batch_.WriteTo(ref output, _repeated_batch_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Returns the byte count InternalWriteTo produces: one tag byte per present scalar plus its
    /// varint length. InterfaceId = 300 costs 1 + 2 = 3 bytes, while a negative int32 takes ten
    /// varint bytes, so it costs 1 + 10 = 11.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      if (InterfaceId != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(InterfaceId);
      }
      if (Device != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Device);
      }
      if (StreamId != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(StreamId);
      }
      size += batch_.CalculateSize(_repeated_batch_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Overwrites a scalar only when the other message's value is non-zero, so a merge cannot reset
    /// a field to 0. Batch entries from other are appended after the existing ones. A null argument
    /// leaves this message unchanged.
    /// </summary>
    public void MergeFrom(StreamGenericCommandBatchRequest other) {
      if (other == null) {
        return;
      }
      if (other.InterfaceId != 0) {
        InterfaceId = other.InterfaceId;
      }
      if (other.Device != 0) {
        Device = other.Device;
      }
      if (other.StreamId != 0) {
        StreamId = other.StreamId;
      }
      batch_.Add(other.batch_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Reads into this instance through InternalMergeFrom. Existing values stay unless the input
    /// carries replacements, and Batch grows, so parse into a fresh instance to get only the
    /// input's content.
    /// </summary>
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    /// <summary>
    /// Loops until ReadTag returns 0, the end of the message. A scalar seen twice keeps its last
    /// value, and each tag-34 record appends one string. Any other tag goes to _unknownFields
    /// instead of failing, including a known field number sent with a different wire type.
    /// </summary>
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            InterfaceId = input.ReadInt32();
            break;
          }
          case 16: {
            Device = input.ReadInt32();
            break;
          }
          case 24: {
            StreamId = input.ReadInt32();
            break;
          }
          case 34: {
            batch_.AddEntriesFrom(ref input, _repeated_batch_codec);
            break;
          }
        }
      }
    }
    /// <summary>
    /// Shared parser whose factory makes a new empty instance for each parse, so parsed results
    /// start from defaults.
    /// </summary>
    private static readonly pb::MessageParser<StreamGenericCommandBatchRequest> _parser = new pb::MessageParser<StreamGenericCommandBatchRequest>(() => new StreamGenericCommandBatchRequest());
    public static pb::MessageParser<StreamGenericCommandBatchRequest> Parser { get { return _parser; } }
    /// <summary>
    /// Looks up the schema at position 127 of MainReflection.Descriptor.MessageTypes. The position
    /// is fixed here, so it must match the order of message types in that descriptor.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[127]; }
    }
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }
  }
}

namespace Mimelia.Motion.Protobufs {
  /// <summary>
  /// Message of four int32 fields numbered 1 to 4, with no strings or lists, so every copy and
  /// merge step works on plain values.
  /// </summary>
  internal sealed class BinaryReplyOnlyEvent : pb::IMessage<BinaryReplyOnlyEvent>, pb::IBufferMessage {
    private pb::UnknownFieldSet _unknownFields;
    public BinaryReplyOnlyEvent() {
    }

    /// <summary>
    /// Copies all four integers by value and clones the unknown fields, so later changes to the
    /// copy's integers do not reach the original.
    /// </summary>
    public BinaryReplyOnlyEvent(BinaryReplyOnlyEvent other) : this() {
      interfaceId_ = other.interfaceId_;
      deviceAddress_ = other.deviceAddress_;
      command_ = other.command_;
      data_ = other.data_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public BinaryReplyOnlyEvent Clone() {
      return new BinaryReplyOnlyEvent(this);
    }

    /// <summary>Field number for the "interface_id" field.</summary>
    public const int InterfaceIdFieldNumber = 1;
    private int interfaceId_;
    public int InterfaceId {
      get { return interfaceId_; }
      set {
        interfaceId_ = value;
      }
    }

    /// <summary>Field number for the "device_address" field.</summary>
    public const int DeviceAddressFieldNumber = 2;
    private int deviceAddress_;
    public int DeviceAddress {
      get { return deviceAddress_; }
      set {
        deviceAddress_ = value;
      }
    }

    /// <summary>Field number for the "command" field.</summary>
    public const int CommandFieldNumber = 3;
    private int command_;
    public int Command {
      get { return command_; }
      set {
        command_ = value;
      }
    }

    /// <summary>Field number for the "data" field.</summary>
    public const int DataFieldNumber = 4;
    private int data_;
    public int Data {
      get { return data_; }
      set {
        data_ = value;
      }
    }

    public override bool Equals(object other) {
      return Equals(other as BinaryReplyOnlyEvent);
    }

    /// <summary>
    /// Returns true only when all four integers and the unknown fields match. Null, and an object
    /// of another type passed through the object overload, both give false.
    /// </summary>
    public bool Equals(BinaryReplyOnlyEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (InterfaceId != other.InterfaceId) return false;
      if (DeviceAddress != other.DeviceAddress) return false;
      if (Command != other.Command) return false;
      if (Data != other.Data) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      int hash = 1;
      if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
      if (DeviceAddress != 0) hash ^= DeviceAddress.GetHashCode();
      if (Command != 0) hash ^= Command.GetHashCode();
      if (Data != 0) hash ^= Data.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    /// <summary>
    /// Field 4 uses tag 32, which is (4 &lt;&lt; 3) | 0. Zero values are skipped, so a message with
    /// all zeros and no unknown fields encodes to zero bytes.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (InterfaceId != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(InterfaceId);
      }
      if (DeviceAddress != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(DeviceAddress);
      }
      if (Command != 0) {
        output.WriteRawTag(24);
        output.WriteInt32(Command);
      }
      if (Data != 0) {
        output.WriteRawTag(32);
        output.WriteInt32(Data);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Mirrors InternalWriteTo byte for byte. With Command = 5 and the other fields zero, the
    /// result is 1 tag byte + 1 varint byte = 2.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      if (InterfaceId != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(InterfaceId);
      }
      if (DeviceAddress != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(DeviceAddress);
      }
      if (Command != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Command);
      }
      if (Data != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Data);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Non-zero values from other win; zero values leave this message's fields as they are.
    /// </summary>
    public void MergeFrom(BinaryReplyOnlyEvent other) {
      if (other == null) {
        return;
      }
      if (other.InterfaceId != 0) {
        InterfaceId = other.InterfaceId;
      }
      if (other.DeviceAddress != 0) {
        DeviceAddress = other.DeviceAddress;
      }
      if (other.Command != 0) {
        Command = other.Command;
      }
      if (other.Data != 0) {
        Data = other.Data;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    /// <summary>
    /// Tag 32 reads Data. When tag 8 appears twice in the input, InterfaceId ends with the second
    /// value.
    /// </summary>
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            InterfaceId = input.ReadInt32();
            break;
          }
          case 16: {
            DeviceAddress = input.ReadInt32();
            break;
          }
          case 24: {
            Command = input.ReadInt32();
            break;
          }
          case 32: {
            Data = input.ReadInt32();
            break;
          }
        }
      }
    }
    private static readonly pb::MessageParser<BinaryReplyOnlyEvent> _parser = new pb::MessageParser<BinaryReplyOnlyEvent>(() => new BinaryReplyOnlyEvent());
    public static pb::MessageParser<BinaryReplyOnlyEvent> Parser { get { return _parser; } }
    /// <summary>
    /// Schema lookup at position 128 of MainReflection.Descriptor.MessageTypes.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[128]; }
    }
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }
  }
}

namespace Mimelia.Motion.Protobufs {
  /// <summary>
  /// Message with an enum, two strings, two int32 values and a bool, numbered 1 to 6. It mixes
  /// varint fields with length-delimited string fields.
  /// </summary>
  internal sealed class OpenBinaryInterfaceRequest : pb::IMessage<OpenBinaryInterfaceRequest>, pb::IBufferMessage {
    private pb::UnknownFieldSet _unknownFields;
    public OpenBinaryInterfaceRequest() {
    }

    /// <summary>
    /// Strings are copied as references; .NET strings cannot change in place, so the copy's values
    /// stay independent.
    /// </summary>
    public OpenBinaryInterfaceRequest(OpenBinaryInterfaceRequest other) : this() {
      interfaceType_ = other.interfaceType_;
      portName_ = other.portName_;
      baudRate_ = other.baudRate_;
      hostName_ = other.hostName_;
      port_ = other.port_;
      useMessageIds_ = other.useMessageIds_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public OpenBinaryInterfaceRequest Clone() {
      return new OpenBinaryInterfaceRequest(this);
    }

    /// <summary>Field number for the "interface_type" field.</summary>
    public const int InterfaceTypeFieldNumber = 1;
    /// <summary>
    /// Can hold any int cast to the enum. When unset it equals the enum's 0 value, which is never
    /// encoded.
    /// </summary>
    private global::Mimelia.Motion.Protobufs.InterfaceType interfaceType_;
    public global::Mimelia.Motion.Protobufs.InterfaceType InterfaceType {
      get { return interfaceType_; }
      set {
        interfaceType_ = value;
      }
    }

    /// <summary>Field number for the "port_name" field.</summary>
    public const int PortNameFieldNumber = 2;
    /// <summary>
    /// Starts as an empty string instead of null, and the setter rejects null, so the Length checks
    /// below do not meet null. The same holds for hostName_.
    /// </summary>
    private string portName_ = "";
    public string PortName {
      get { return portName_; }
      set {
        portName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "baud_rate" field.</summary>
    public const int BaudRateFieldNumber = 3;
    private int baudRate_;
    public int BaudRate {
      get { return baudRate_; }
      set {
        baudRate_ = value;
      }
    }

    /// <summary>Field number for the "host_name" field.</summary>
    public const int HostNameFieldNumber = 4;
    private string hostName_ = "";
    public string HostName {
      get { return hostName_; }
      set {
        hostName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "port" field.</summary>
    public const int PortFieldNumber = 5;
    private int port_;
    public int Port {
      get { return port_; }
      set {
        port_ = value;
      }
    }

    /// <summary>Field number for the "use_message_ids" field.</summary>
    public const int UseMessageIdsFieldNumber = 6;
    /// <summary>
    /// Only true is encoded; false is the default and is omitted.
    /// </summary>
    private bool useMessageIds_;
    public bool UseMessageIds {
      get { return useMessageIds_; }
      set {
        useMessageIds_ = value;
      }
    }

    public override bool Equals(object other) {
      return Equals(other as OpenBinaryInterfaceRequest);
    }

    /// <summary>
    /// The string fields are compared with !=, which for C# strings compares content ordinally, not
    /// by reference.
    /// </summary>
    public bool Equals(OpenBinaryInterfaceRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (InterfaceType != other.InterfaceType) return false;
      if (PortName != other.PortName) return false;
      if (BaudRate != other.BaudRate) return false;
      if (HostName != other.HostName) return false;
      if (Port != other.Port) return false;
      if (UseMessageIds != other.UseMessageIds) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// An empty string is skipped just as a zero number is, matching the encoding rule that empty
    /// strings are not written.
    /// </summary>
    public override int GetHashCode() {
      int hash = 1;
      if (InterfaceType != 0) hash ^= InterfaceType.GetHashCode();
      if (PortName.Length != 0) hash ^= PortName.GetHashCode();
      if (BaudRate != 0) hash ^= BaudRate.GetHashCode();
      if (HostName.Length != 0) hash ^= HostName.GetHashCode();
      if (Port != 0) hash ^= Port.GetHashCode();
      if (UseMessageIds != false) hash ^= UseMessageIds.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    /// <summary>
    /// InterfaceType is written as its underlying int under tag 8. The strings go under tags 18 and
    /// 34, which are (2 &lt;&lt; 3) | 2 and (4 &lt;&lt; 3) | 2, length-delimited. Port uses tag 40
    /// and UseMessageIds tag 48, both as varints.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (InterfaceType != 0) {
        output.WriteRawTag(8);
        output.WriteEnum((int) InterfaceType);
      }
      if (PortName.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(PortName);
      }
      if (BaudRate != 0) {
        output.WriteRawTag(24);
        output.WriteInt32(BaudRate);
      }
      if (HostName.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(HostName);
      }
      if (Port != 0) {
        output.WriteRawTag(40);
        output.WriteInt32(Port);
      }
      if (UseMessageIds != false) {
        output.WriteRawTag(48);
        output.WriteBool(UseMessageIds);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// A string's size counts the tag, the length prefix and the UTF-8 bytes. A four-character
    /// ASCII PortName therefore costs 1 + 1 + 4 = 6 bytes.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      if (InterfaceType != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) InterfaceType);
      }
      if (PortName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(PortName);
      }
      if (BaudRate != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(BaudRate);
      }
      if (HostName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(HostName);
      }
      if (Port != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Port);
      }
      if (UseMessageIds != false) {
        // One tag byte plus one varint byte, since true encodes as 1.
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// An empty string in other does not clear this message's string, and a false UseMessageIds
    /// cannot turn an existing true back off.
    /// </summary>
    public void MergeFrom(OpenBinaryInterfaceRequest other) {
      if (other == null) {
        return;
      }
      if (other.InterfaceType != 0) {
        InterfaceType = other.InterfaceType;
      }
      if (other.PortName.Length != 0) {
        PortName = other.PortName;
      }
      if (other.BaudRate != 0) {
        BaudRate = other.BaudRate;
      }
      if (other.HostName.Length != 0) {
        HostName = other.HostName;
      }
      if (other.Port != 0) {
        Port = other.Port;
      }
      if (other.UseMessageIds != false) {
        UseMessageIds = other.UseMessageIds;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    /// <summary>
    /// The int from ReadEnum is cast to InterfaceType without checking for a defined member, so
    /// out-of-range numbers are kept and written back as the same number. Decoded strings pass
    /// through the PortName and HostName setters.
    /// </summary>
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            InterfaceType = (global::Mimelia.Motion.Protobufs.InterfaceType) input.ReadEnum();
            break;
          }
          case 18: {
            PortName = input.ReadString();
            break;
          }
          case 24: {
            BaudRate = input.ReadInt32();
            break;
          }
          case 34: {
            HostName = input.ReadString();
            break;
          }
          case 40: {
            Port = input.ReadInt32();
            break;
          }
          case 48: {
            UseMessageIds = input.ReadBool();
            break;
          }
        }
      }
    }
    private static readonly pb::MessageParser<OpenBinaryInterfaceRequest> _parser = new pb::MessageParser<OpenBinaryInterfaceRequest>(() => new OpenBinaryInterfaceRequest());
    public static pb::MessageParser<OpenBinaryInterfaceRequest> Parser { get { return _parser; } }
    /// <summary>
    /// Schema lookup at position 129 of MainReflection.Descriptor.MessageTypes.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[129]; }
    }
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }
  }
}
