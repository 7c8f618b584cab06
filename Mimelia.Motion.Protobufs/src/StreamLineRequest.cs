using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Mimelia.Motion.Protobufs {

  internal sealed class StreamLineRequest : pb::IMessage<StreamLineRequest>, pb::IBufferMessage {
    private pb::UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public static pb::MessageParser<StreamLineRequest> Parser { get { return _parser; } }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[103]; }
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    private static readonly pb::MessageParser<StreamLineRequest> _parser = new pb::MessageParser<StreamLineRequest>(() => new StreamLineRequest());
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public StreamLineRequest() {
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public StreamLineRequest(StreamLineRequest other) : this() {
      interfaceId_ = other.interfaceId_;
      device_ = other.device_;
      streamId_ = other.streamId_;
      type_ = other.type_;
      endpoint_ = other.endpoint_.Clone();
      targetAxesIndices_ = other.targetAxesIndices_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public StreamLineRequest Clone() {
      return new StreamLineRequest(this);
    }

    /// <summary>Field number for the "interface_id" field.</summary>
    public const int InterfaceIdFieldNumber = 1;
    private int interfaceId_;
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public int InterfaceId {
      get { return interfaceId_; }
      set {
        interfaceId_ = value;
      }
    }

    /// <summary>Field number for the "device" field.</summary>
    public const int DeviceFieldNumber = 2;
    private int device_;
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public int Device {
      get { return device_; }
      set {
        device_ = value;
      }
    }

    /// <summary>Field number for the "stream_id" field.</summary>
    public const int StreamIdFieldNumber = 3;
    private int streamId_;
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public int StreamId {
      get { return streamId_; }
      set {
        streamId_ = value;
      }
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public static class Types {
      /// <summary>
      /// Movement type of the move.
      /// </summary>
      internal enum Type {
        [pbr::OriginalName("ABS")] Abs = 0,
        [pbr::OriginalName("REL")] Rel = 1,
      }
    }

    /// <summary>Field number for the "type" field.</summary>
    public const int TypeFieldNumber = 4;
    private StreamLineRequest.Types.Type type_;
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public StreamLineRequest.Types.Type Type {
      get { return type_; }
      set {
        type_ = value;
      }
    }

    /// <summary>Field number for the "endpoint" field.</summary>
    public const int EndpointFieldNumber = 5;
    private static readonly pb::FieldCodec<global::Mimelia.Motion.Protobufs.Measurement> _repeated_endpoint_codec
        = pb::FieldCodec.ForMessage(42, global::Mimelia.Motion.Protobufs.Measurement.Parser);
    private readonly pbc::RepeatedField<global::Mimelia.Motion.Protobufs.Measurement> endpoint_ = new pbc::RepeatedField<global::Mimelia.Motion.Protobufs.Measurement>();
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Mimelia.Motion.Protobufs.Measurement> Endpoint {
      get { return endpoint_; }
    }

    /// <summary>Field number for the "target_axes_indices" field.</summary>
    public const int TargetAxesIndicesFieldNumber = 6;
    private static readonly pb::FieldCodec<int> _repeated_targetAxesIndices_codec
        = pb::FieldCodec.ForInt32(50);
    private readonly pbc::RepeatedField<int> targetAxesIndices_ = new pbc::RepeatedField<int>();
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public pbc::RepeatedField<int> TargetAxesIndices {
      get { return targetAxesIndices_; }
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as StreamLineRequest);
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public bool Equals(StreamLineRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (InterfaceId != other.InterfaceId) return false;
      if (Device != other.Device) return false;
      if (StreamId != other.StreamId) return false;
      if (Type != other.Type) return false;
      if(!endpoint_.Equals(other.endpoint_)) return false;
      if(!targetAxesIndices_.Equals(other.targetAxesIndices_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
      if (Device != 0) hash ^= Device.GetHashCode();
      if (StreamId != 0) hash ^= StreamId.GetHashCode();
      if (Type != 0) hash ^= Type.GetHashCode();
      hash ^= endpoint_.GetHashCode();
      hash ^= targetAxesIndices_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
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
      if (Type != 0) {
        output.WriteRawTag(32);
        output.WriteEnum((int) Type);
      }
      endpoint_.WriteTo(ref output, _repeated_endpoint_codec);
      targetAxesIndices_.WriteTo(ref output, _repeated_targetAxesIndices_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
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
      if (Type != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Type);
      }
      size += endpoint_.CalculateSize(_repeated_endpoint_codec);
      size += targetAxesIndices_.CalculateSize(_repeated_targetAxesIndices_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(StreamLineRequest other) {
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
      if (other.Type != 0) {
        Type = other.Type;
      }
      endpoint_.Add(other.endpoint_);
      targetAxesIndices_.Add(other.targetAxesIndices_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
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
          case 32: {
            type_ = (global::Mimelia.Motion.Protobufs.StreamLineRequest.Types.Type) input.ReadEnum();
            break;
          }
          case 42: {
            endpoint_.AddEntriesFrom(ref input, _repeated_endpoint_codec);
            break;
          }
          case 50:
          case 48: {
            targetAxesIndices_.AddEntriesFrom(ref input, _repeated_targetAxesIndices_codec);
            break;
          }
        }
      }
    }
  }

}
