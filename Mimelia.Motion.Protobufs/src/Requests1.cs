/*
 * Two request messages, each a flat set of scalar fields with protobuf binary encoding. One
 * carries an interface id, device, axis and a setting string; the other carries an interface id,
 * device, a start flag and a capture length. Both follow the same pattern: InternalWriteTo emits
 * only fields that differ from their default (0, false or empty string), CalculateSize counts
 * those same bytes, and InternalMergeFrom dispatches on each wire tag. Because defaults are never
 * written, a field set to 0 and a field never set look identical on the wire and after parsing.
 * Unknown tags are kept and written back after the known fields.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace Mimelia.Motion.Protobufs {

    /// <summary>
    /// Request message with four fields numbered 1 to 4. Equality, hashing, sizing and writing all
    /// visit them in that same order.
    /// </summary>
    internal sealed class OscilloscopeAddChannelRequest : pb::IMessage<OscilloscopeAddChannelRequest>
    , pb::IBufferMessage {
      /// <summary>
      /// Parsing creates an empty instance through this lambda and merges the input into it.
      /// </summary>
      private static readonly pb::MessageParser<OscilloscopeAddChannelRequest> _parser = new pb::MessageParser<OscilloscopeAddChannelRequest>(() => new OscilloscopeAddChannelRequest());
      private pb::UnknownFieldSet _unknownFields;

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public static pb::MessageParser<OscilloscopeAddChannelRequest> Parser { get { return _parser; } }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public static pbr::MessageDescriptor Descriptor {
        // Index 89 must match this message's position in the MessageTypes list; the next class
        // uses 90.
        get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[89]; }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      pbr::MessageDescriptor pb::IMessage.Descriptor {
        get { return Descriptor; }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public OscilloscopeAddChannelRequest() {
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public OscilloscopeAddChannelRequest(OscilloscopeAddChannelRequest other) : this() {
        // All four fields are value types or an immutable string, so plain assignment gives an
        // independent copy; only the unknown field set needs cloning.
        interfaceId_ = other.interfaceId_;
        device_ = other.device_;
        axis_ = other.axis_;
        setting_ = other.setting_;
        _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public OscilloscopeAddChannelRequest Clone() {
        return new OscilloscopeAddChannelRequest(this);
      }

      /// <summary>Field number for the "interface_id" field.</summary>
      public const int InterfaceIdFieldNumber = 1;
      private int interfaceId_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public int InterfaceId {
        get { return interfaceId_; }
        set {
          interfaceId_ = value;
        }
      }

      /// <summary>Field number for the "device" field.</summary>
      public const int DeviceFieldNumber = 2;
      private int device_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public int Device {
        get { return device_; }
        set {
          device_ = value;
        }
      }

      /// <summary>Field number for the "axis" field.</summary>
      public const int AxisFieldNumber = 3;
      private int axis_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public int Axis {
        get { return axis_; }
        set {
          axis_ = value;
        }
      }

      /// <summary>Field number for the "setting" field.</summary>
      public const int SettingFieldNumber = 4;
      /// <summary>
      /// Starts as an empty string rather than null, so Setting.Length can be read below without a
      /// null check.
      /// </summary>
      private string setting_ = "";
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public string Setting {
        get { return setting_; }
        set {
          // Null is rejected here with an exception. This keeps the non-null invariant that
          // Equals, GetHashCode, CalculateSize and InternalWriteTo rely on.
          setting_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public override bool Equals(object other) {
        return Equals(other as OscilloscopeAddChannelRequest);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public bool Equals(OscilloscopeAddChannelRequest other) {
        if (ReferenceEquals(other, null)) {
          return false;
        }
        if (ReferenceEquals(other, this)) {
          return true;
        }
        if (InterfaceId != other.InterfaceId) return false;
        if (Device != other.Device) return false;
        if (Axis != other.Axis) return false;
        // Strings compare by value, character by character.
        if (Setting != other.Setting) return false;
        return Equals(_unknownFields, other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public override int GetHashCode() {
        int hash = 1;
        // Fields at their default are left out of the hash, matching Equals, which sees an unset
        // field and a zero field as equal. The hash starts at 1 and XORs in each remaining part.
        if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
        if (Device != 0) hash ^= Device.GetHashCode();
        if (Axis != 0) hash ^= Axis.GetHashCode();
        if (Setting.Length != 0) hash ^= Setting.GetHashCode();
        if (_unknownFields != null) {
          hash ^= _unknownFields.GetHashCode();
        }
        return hash;
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public override string ToString() {
        return pb::JsonFormatter.ToDiagnosticString(this);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public void WriteTo(pb::CodedOutputStream output) {
        output.WriteRawMessage(this);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
        if (InterfaceId != 0) {
          // Tag 8 is field 1 with wire type 0 (varint): 1 << 3 | 0. Tags 16 and 24 below follow
          // the same rule for fields 2 and 3.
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
        if (Setting.Length != 0) {
          // Tag 34 is field 4 with wire type 2 (4 << 3 | 2): a length prefix followed by the UTF-8
          // bytes of the string.
          output.WriteRawTag(34);
          output.WriteString(Setting);
        }
        // Unknown fields go last, after all known fields.
        if (_unknownFields != null) {
          _unknownFields.WriteTo(ref output);
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public int CalculateSize() {
        int size = 0;
        if (InterfaceId != 0) {
          // Each tag here is below 128 and fits in one byte, hence the 1. The value is a varint:
          // InterfaceId 5 takes 1 byte and 300 takes 2, giving totals of 2 and 3. A negative int32
          // is sign-extended to 10 bytes.
          size += 1 + pb::CodedOutputStream.ComputeInt32Size(InterfaceId);
        }
        if (Device != 0) {
          size += 1 + pb::CodedOutputStream.ComputeInt32Size(Device);
        }
        if (Axis != 0) {
          size += 1 + pb::CodedOutputStream.ComputeInt32Size(Axis);
        }
        if (Setting.Length != 0) {
          // ComputeStringSize includes the length prefix. A 3-character ASCII setting costs 1 + 3
          // bytes, plus 1 for the tag, so 5 in all.
          size += 1 + pb::CodedOutputStream.ComputeStringSize(Setting);
        }
        if (_unknownFields != null) {
          size += _unknownFields.CalculateSize();
        }
        return size;
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public void MergeFrom(OscilloscopeAddChannelRequest other) {
        if (other == null) {
          return;
        }
        // Only non-default values overwrite, so merging can never clear a field back to 0 or
        // empty. To reset a field, set the property directly.
        if (other.InterfaceId != 0) {
          InterfaceId = other.InterfaceId;
        }
        if (other.Device != 0) {
          Device = other.Device;
        }
        if (other.Axis != 0) {
          Axis = other.Axis;
        }
        if (other.Setting.Length != 0) {
          Setting = other.Setting;
        }
        _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public void MergeFrom(pb::CodedInputStream input) {
        input.ReadRawMessage(this);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
        uint tag;
        // The loop runs until ReadTag returns 0 at the end of input. If a field appears twice, its
        // last value wins, because each case simply assigns.
        while ((tag = input.ReadTag()) != 0) {
          switch(tag) {
            default:
              // Unrecognised tags land in _unknownFields instead of failing the parse. This
              // includes a known field number sent with a different wire type.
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
              Axis = input.ReadInt32();
              break;
            }
            case 34: {
              Setting = input.ReadString();
              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Request message with an interface id, a device, a start flag and a capture length. It uses
    /// the same layout and encoding rules as the class above, with a bool in place of the axis and
    /// an int in place of the string.
    /// </summary>
    internal sealed class OscilloscopeStartStopRequest : pb::IMessage<OscilloscopeStartStopRequest>
    , pb::IBufferMessage {
      private static readonly pb::MessageParser<OscilloscopeStartStopRequest> _parser = new pb::MessageParser<OscilloscopeStartStopRequest>(() => new OscilloscopeStartStopRequest());
      private pb::UnknownFieldSet _unknownFields;

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public static pb::MessageParser<OscilloscopeStartStopRequest> Parser { get { return _parser; } }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public static pbr::MessageDescriptor Descriptor {
        // Index 90 is the MessageTypes entry after the one used by the class above. Both must keep
        // matching the descriptor order.
        get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[90]; }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      pbr::MessageDescriptor pb::IMessage.Descriptor {
        get { return Descriptor; }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public OscilloscopeStartStopRequest() {
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public OscilloscopeStartStopRequest(OscilloscopeStartStopRequest other) : this() {
        // All four fields are value types, so the copy shares nothing with the source apart from
        // what the cloned unknown field set holds.
        interfaceId_ = other.interfaceId_;
        device_ = other.device_;
        start_ = other.start_;
        captureLength_ = other.captureLength_;
        _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public OscilloscopeStartStopRequest Clone() {
        return new OscilloscopeStartStopRequest(this);
      }

      /// <summary>Field number for the "interface_id" field.</summary>
      public const int InterfaceIdFieldNumber = 1;
      private int interfaceId_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public int InterfaceId {
        get { return interfaceId_; }
        set {
          interfaceId_ = value;
        }
      }

      /// <summary>Field number for the "device" field.</summary>
      public const int DeviceFieldNumber = 2;
      private int device_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public int Device {
        get { return device_; }
        set {
          device_ = value;
        }
      }

      /// <summary>Field number for the "start" field.</summary>
      public const int StartFieldNumber = 3;
      private bool start_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public bool Start {
        get { return start_; }
        set {
          start_ = value;
        }
      }

      /// <summary>Field number for the "capture_length" field.</summary>
      public const int CaptureLengthFieldNumber = 4;
      private int captureLength_;
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public int CaptureLength {
        get { return captureLength_; }
        set {
          captureLength_ = value;
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public override bool Equals(object other) {
        return Equals(other as OscilloscopeStartStopRequest);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public bool Equals(OscilloscopeStartStopRequest other) {
        if (ReferenceEquals(other, null)) {
          return false;
        }
        if (ReferenceEquals(other, this)) {
          return true;
        }
        if (InterfaceId != other.InterfaceId) return false;
        if (Device != other.Device) return false;
        if (Start != other.Start) return false;
        if (CaptureLength != other.CaptureLength) return false;
        return Equals(_unknownFields, other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public override int GetHashCode() {
        int hash = 1;
        if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
        if (Device != 0) hash ^= Device.GetHashCode();
        // false is the default for Start, so, as with the zero checks, an unset flag leaves the
        // hash unchanged.
        if (Start != false) hash ^= Start.GetHashCode();
        if (CaptureLength != 0) hash ^= CaptureLength.GetHashCode();
        if (_unknownFields != null) {
          hash ^= _unknownFields.GetHashCode();
        }
        return hash;
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public override string ToString() {
        return pb::JsonFormatter.ToDiagnosticString(this);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public void WriteTo(pb::CodedOutputStream output) {
        // WriteTo reaches InternalWriteTo through WriteRawMessage. Buffers sized from
        // CalculateSize only fit if the two agree byte for byte.
        output.WriteRawMessage(this);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
        if (InterfaceId != 0) {
          output.WriteRawTag(8);
          output.WriteInt32(InterfaceId);
        }
        if (Device != 0) {
          output.WriteRawTag(16);
          output.WriteInt32(Device);
        }
        if (Start != false) {
          // Tag 24 is field 3 as a varint. A true bool is written as the single byte 1, which is
          // why CalculateSize counts it as 1 + 1.
          output.WriteRawTag(24);
          output.WriteBool(Start);
        }
        if (CaptureLength != 0) {
          // Tag 32 is field 4 with wire type 0 (4 << 3 | 0). The other request's field 4 is a
          // string and uses tag 34 instead.
          output.WriteRawTag(32);
          output.WriteInt32(CaptureLength);
        }
        if (_unknownFields != null) {
          _unknownFields.WriteTo(ref output);
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public int CalculateSize() {
        int size = 0;
        if (InterfaceId != 0) {
          size += 1 + pb::CodedOutputStream.ComputeInt32Size(InterfaceId);
        }
        if (Device != 0) {
          size += 1 + pb::CodedOutputStream.ComputeInt32Size(Device);
        }
        if (Start != false) {
          // One byte for tag 24 and one for the encoded true value.
          size += 1 + 1;
        }
        if (CaptureLength != 0) {
          size += 1 + pb::CodedOutputStream.ComputeInt32Size(CaptureLength);
        }
        if (_unknownFields != null) {
          size += _unknownFields.CalculateSize();
        }
        return size;
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public void MergeFrom(OscilloscopeStartStopRequest other) {
        if (other == null) {
          return;
        }
        if (other.InterfaceId != 0) {
          InterfaceId = other.InterfaceId;
        }
        if (other.Device != 0) {
          Device = other.Device;
        }
        // Merging can set Start to true but never back to false, since a false source value is
        // skipped.
        if (other.Start != false) {
          Start = other.Start;
        }
        if (other.CaptureLength != 0) {
          CaptureLength = other.CaptureLength;
        }
        _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public void MergeFrom(pb::CodedInputStream input) {
        // ReadRawMessage calls InternalMergeFrom below. Values already present stay unless the
        // input carries those fields.
        input.ReadRawMessage(this);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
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
              // ReadBool treats any non-zero varint as true.
              Start = input.ReadBool();
              break;
            }
            case 32: {
              // Any int32 is stored as read. A negative value takes 10 bytes when written back.
              CaptureLength = input.ReadInt32();
              break;
            }
          }
        }
      }

    }
}
