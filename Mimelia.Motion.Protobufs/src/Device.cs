/*
 * Two message types share one shape, each holding an interface id, a device and an axis as int32
 * values plus one bool flag, and each encodes it in the protobuf binary format. Writing goes from
 * WriteTo through the stream's WriteRawMessage into InternalWriteTo, and parsing goes from Parser
 * or MergeFrom(CodedInputStream) through ReadRawMessage into InternalMergeFrom. CalculateSize has
 * to add up to exactly the bytes InternalWriteTo emits. Fields left at zero or false are never
 * written. Tags the code does not recognise are kept in _unknownFields, so they survive a parse
 * and a later write.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Mimelia.Motion.Protobufs {

  /// <summary>
  /// Request to home axis.
  /// </summary>
  internal sealed class DeviceHomeRequest : pb::IMessage<DeviceHomeRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One shared parser per type; its factory builds an empty message for each parse, so parsed
    /// messages never share state.
    /// </summary>
    private static readonly pb::MessageParser<DeviceHomeRequest> _parser = new pb::MessageParser<DeviceHomeRequest>(() => new DeviceHomeRequest());
    /// <summary>
    /// Stays null until InternalMergeFrom meets an unrecognised tag or MergeFrom copies unknown
    /// fields from another message, so the null checks elsewhere treat "none" as null.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<DeviceHomeRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // The index picks this message out of the list in MainReflection's file descriptor, so it
      // has to match this message's position there or reflection and JSON formatting will describe
      // the wrong type.
      get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[52]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeviceHomeRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeviceHomeRequest(DeviceHomeRequest other) : this() {
      // All four fields are value types, so assigning them copies them, and only the unknown-field
      // set needs its own clone to keep the copy independent of the original.
      interfaceId_ = other.interfaceId_;
      device_ = other.device_;
      axis_ = other.axis_;
      waitUntilIdle_ = other.waitUntilIdle_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeviceHomeRequest Clone() {
      return new DeviceHomeRequest(this);
    }

    /// <summary>Field number for the "interface_id" field.</summary>
    public const int InterfaceIdFieldNumber = 1;
    private int interfaceId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int InterfaceId {
      get { return interfaceId_; }
      set {
        interfaceId_ = value;
      }
    }

    /// <summary>Field number for the "device" field.</summary>
    public const int DeviceFieldNumber = 2;
    private int device_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Device {
      get { return device_; }
      set {
        device_ = value;
      }
    }

    /// <summary>Field number for the "axis" field.</summary>
    public const int AxisFieldNumber = 3;
    private int axis_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Axis {
      get { return axis_; }
      set {
        axis_ = value;
      }
    }

    /// <summary>Field number for the "wait_until_idle" field.</summary>
    public const int WaitUntilIdleFieldNumber = 4;
    private bool waitUntilIdle_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool WaitUntilIdle {
      get { return waitUntilIdle_; }
      set {
        waitUntilIdle_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as-cast gives null for any other type, and the typed Equals returns false for null, so
      // comparing with a different class is false and never throws.
      return Equals(other as DeviceHomeRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(DeviceHomeRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared by value, so a field that was never set and one set to zero are equal,
      // which matches the wire format where both are absent.
      if (InterfaceId != other.InterfaceId) return false;
      if (Device != other.Device) return false;
      if (Axis != other.Axis) return false;
      if (WaitUntilIdle != other.WaitUntilIdle) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // The hash starts at 1 and XORs in only non-default fields, so an all-default message hashes
      // to 1, and Device = 5 with Axis = 5 also hashes to 1 because the two XORs cancel; equal
      // messages still always get equal hashes.
      int hash = 1;
      if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
      if (Device != 0) hash ^= Device.GetHashCode();
      if (Axis != 0) hash ^= Axis.GetHashCode();
      if (WaitUntilIdle != false) hash ^= WaitUntilIdle.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces the JSON form through the descriptor, so it relies on the Descriptor index being
      // correct.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Sends the buffer-based writer back into InternalWriteTo below.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields go out in field-number order, and each is skipped when it holds its default, so a
      // new message serialises to zero bytes.
      if (InterfaceId != 0) {
        // A tag is the field number shifted left three bits, OR'd with wire type 0 (varint): (1 <<
        // 3) | 0 = 8, and likewise 16, 24 and 32 for fields 2 to 4.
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
      if (WaitUntilIdle != false) {
        // A true bool is written as the single varint byte 1 after tag 32.
        output.WriteRawTag(32);
        output.WriteBool(WaitUntilIdle);
      }
      if (_unknownFields != null) {
        // Unknown fields are written after the known ones, in the form they were read.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (InterfaceId != 0) {
        // One byte for the tag plus the varint length; InterfaceId = 300 takes 2 varint bytes, so
        // 3 in all, while any negative value takes 10 varint bytes because int32 is sign-extended
        // to 64 bits.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(InterfaceId);
      }
      if (Device != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Device);
      }
      if (Axis != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Axis);
      }
      if (WaitUntilIdle != false) {
        // One tag byte and one value byte, as written above.
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(DeviceHomeRequest other) {
      // A null source is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Only non-default values overwrite, so merging cannot clear a field: with Axis = 2 here and
      // other.Axis = 0, Axis stays 2, and a true WaitUntilIdle cannot be set back to false this
      // way.
      if (other.InterfaceId != 0) {
        InterfaceId = other.InterfaceId;
      }
      if (other.Device != 0) {
        Device = other.Device;
      }
      if (other.Axis != 0) {
        Axis = other.Axis;
      }
      if (other.WaitUntilIdle != false) {
        WaitUntilIdle = other.WaitUntilIdle;
      }
      // Combines both unknown-field sets; the result stays null when both are null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Bytes are appended onto the current values, so parsing into a message that is already
      // filled merges rather than replaces.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Any tag not listed, including a known field number sent with a different wire type
            // (such as 10 for field 1 as length-delimited), is kept as an unknown field rather
            // than rejected.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // When a field appears more than once, each read overwrites the last one, so the final
            // value wins.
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
          case 32: {
            WaitUntilIdle = input.ReadBool();
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Request to wait until device is idle.
  /// </summary>
  internal sealed class DeviceWaitUntilIdleRequest : pb::IMessage<DeviceWaitUntilIdleRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Same parser pattern as the request above, for this type.
    /// </summary>
    private static readonly pb::MessageParser<DeviceWaitUntilIdleRequest> _parser = new pb::MessageParser<DeviceWaitUntilIdleRequest>(() => new DeviceWaitUntilIdleRequest());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<DeviceWaitUntilIdleRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // This message sits at index 53, right after the home request at 52; the same positional
      // rule applies.
      get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[53]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeviceWaitUntilIdleRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeviceWaitUntilIdleRequest(DeviceWaitUntilIdleRequest other) : this() {
      interfaceId_ = other.interfaceId_;
      device_ = other.device_;
      axis_ = other.axis_;
      throwErrorOnFault_ = other.throwErrorOnFault_;
      // Cloning the unknown fields keeps the copy independent of the original, as in the home
      // request.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeviceWaitUntilIdleRequest Clone() {
      return new DeviceWaitUntilIdleRequest(this);
    }

    /// <summary>Field number for the "interface_id" field.</summary>
    public const int InterfaceIdFieldNumber = 1;
    private int interfaceId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int InterfaceId {
      get { return interfaceId_; }
      set {
        interfaceId_ = value;
      }
    }

    /// <summary>Field number for the "device" field.</summary>
    public const int DeviceFieldNumber = 2;
    private int device_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Device {
      get { return device_; }
      set {
        device_ = value;
      }
    }

    /// <summary>Field number for the "axis" field.</summary>
    public const int AxisFieldNumber = 3;
    private int axis_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Axis {
      get { return axis_; }
      set {
        axis_ = value;
      }
    }

    /// <summary>Field number for the "throw_error_on_fault" field.</summary>
    public const int ThrowErrorOnFaultFieldNumber = 4;
    /// <summary>
    /// Field 4 has the same number and varint wire type as WaitUntilIdle in the home request, so
    /// the bytes of one message parse into the other with the flag carried across.
    /// </summary>
    private bool throwErrorOnFault_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool ThrowErrorOnFault {
      get { return throwErrorOnFault_; }
      set {
        throwErrorOnFault_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // A non-matching type or null gives false, as in the home request.
      return Equals(other as DeviceWaitUntilIdleRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(DeviceWaitUntilIdleRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (InterfaceId != other.InterfaceId) return false;
      if (Device != other.Device) return false;
      if (Axis != other.Axis) return false;
      // The flag takes part in equality just like the numeric fields.
      if (ThrowErrorOnFault != other.ThrowErrorOnFault) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Built the same way as the home request's hash, from non-default fields only.
      int hash = 1;
      if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
      if (Device != 0) hash ^= Device.GetHashCode();
      if (Axis != 0) hash ^= Axis.GetHashCode();
      if (ThrowErrorOnFault != false) hash ^= ThrowErrorOnFault.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Field order and default-skipping follow the same rules as the home request.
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
      if (ThrowErrorOnFault != false) {
        // Tag 32 is (4 << 3) | 0, written only when the flag is true.
        output.WriteRawTag(32);
        output.WriteBool(ThrowErrorOnFault);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (InterfaceId != 0) {
        // For example, Device = -1 costs 1 + 10 = 11 bytes, while Device = 1 costs 2.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(InterfaceId);
      }
      if (Device != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Device);
      }
      if (Axis != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(Axis);
      }
      if (ThrowErrorOnFault != false) {
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(DeviceWaitUntilIdleRequest other) {
      // Null is ignored, and non-default values overwrite the same way as in the home request.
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
      // A false flag in the source leaves this flag unchanged.
      if (other.ThrowErrorOnFault != false) {
        ThrowErrorOnFault = other.ThrowErrorOnFault;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // The loop runs until ReadTag returns 0; unknown tags are kept and the last copy of a
      // repeated field wins.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Unknown tags are stored so they are written out again after the known fields.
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
          case 32: {
            // Any non-zero varint reads as true.
            ThrowErrorOnFault = input.ReadBool();
            break;
          }
        }
      }
    }
  }

}

#endregion Designer generated code
