using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Mimelia.Motion.Protobufs {

  internal sealed class StreamArcRequest : pb::IMessage<StreamArcRequest>, pb::IBufferMessage {
    private pb::UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public static pb::MessageParser<StreamArcRequest> Parser { get { return _parser; } }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[104]; }
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    private static readonly pb::MessageParser<StreamArcRequest> _parser = new pb::MessageParser<StreamArcRequest>(() => new StreamArcRequest());
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public StreamArcRequest() {
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public StreamArcRequest(StreamArcRequest other) : this() {
      interfaceId_ = other.interfaceId_;
      device_ = other.device_;
      streamId_ = other.streamId_;
      type_ = other.type_;
      rotationDirection_ = other.rotationDirection_;
      centerX_ = other.centerX_ != null ? other.centerX_.Clone() : null;
      centerY_ = other.centerY_ != null ? other.centerY_.Clone() : null;
      endX_ = other.endX_ != null ? other.endX_.Clone() : null;
      endY_ = other.endY_ != null ? other.endY_.Clone() : null;
      targetAxesIndices_ = other.targetAxesIndices_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public StreamArcRequest Clone() {
      return new StreamArcRequest(this);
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
    private StreamArcRequest.Types.Type type_;
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public StreamArcRequest.Types.Type Type {
      get { return type_; }
      set {
        type_ = value;
      }
    }

    /// <summary>Field number for the "rotation_direction" field.</summary>
    public const int RotationDirectionFieldNumber = 5;
    private int rotationDirection_;
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public int RotationDirection {
      get { return rotationDirection_; }
      set {
        rotationDirection_ = value;
      }
    }

    /// <summary>Field number for the "center_x" field.</summary>
    public const int CenterXFieldNumber = 6;
    private global::Mimelia.Motion.Protobufs.Measurement centerX_;
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public global::Mimelia.Motion.Protobufs.Measurement CenterX {
      get { return centerX_; }
      set {
        centerX_ = value;
      }
    }

    /// <summary>Field number for the "center_y" field.</summary>
    public const int CenterYFieldNumber = 7;
    private global::Mimelia.Motion.Protobufs.Measurement centerY_;
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public global::Mimelia.Motion.Protobufs.Measurement CenterY {
      get { return centerY_; }
      set {
        centerY_ = value;
      }
    }

    /// <summary>Field number for the "end_x" field.</summary>
    public const int EndXFieldNumber = 8;
    private global::Mimelia.Motion.Protobufs.Measurement endX_;
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public global::Mimelia.Motion.Protobufs.Measurement EndX {
      get { return endX_; }
      set {
        endX_ = value;
      }
    }

    /// <summary>Field number for the "end_y" field.</summary>
    public const int EndYFieldNumber = 9;
    private global::Mimelia.Motion.Protobufs.Measurement endY_;
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public global::Mimelia.Motion.Protobufs.Measurement EndY {
      get { return endY_; }
      set {
        endY_ = value;
      }
    }

    /// <summary>Field number for the "target_axes_indices" field.</summary>
    public const int TargetAxesIndicesFieldNumber = 10;
    private static readonly pb::FieldCodec<int> _repeated_targetAxesIndices_codec
        = pb::FieldCodec.ForInt32(82);
    private readonly pbc::RepeatedField<int> targetAxesIndices_ = new pbc::RepeatedField<int>();
    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public pbc::RepeatedField<int> TargetAxesIndices {
      get { return targetAxesIndices_; }
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as StreamArcRequest);
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public bool Equals(StreamArcRequest other) {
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
      if (RotationDirection != other.RotationDirection) return false;
      if (!object.Equals(CenterX, other.CenterX)) return false;
      if (!object.Equals(CenterY, other.CenterY)) return false;
      if (!object.Equals(EndX, other.EndX)) return false;
      if (!object.Equals(EndY, other.EndY)) return false;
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
      if (RotationDirection != 0) hash ^= RotationDirection.GetHashCode();
      if (centerX_ != null) hash ^= CenterX.GetHashCode();
      if (centerY_ != null) hash ^= CenterY.GetHashCode();
      if (endX_ != null) hash ^= EndX.GetHashCode();
      if (endY_ != null) hash ^= EndY.GetHashCode();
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
      if (RotationDirection != 0) {
        output.WriteRawTag(40);
        output.WriteInt32(RotationDirection);
      }
      if (centerX_ != null) {
        output.WriteRawTag(50);
        output.WriteMessage(CenterX);
      }
      if (centerY_ != null) {
        output.WriteRawTag(58);
        output.WriteMessage(CenterY);
      }
      if (endX_ != null) {
        output.WriteRawTag(66);
        output.WriteMessage(EndX);
      }
      if (endY_ != null) {
        output.WriteRawTag(74);
        output.WriteMessage(EndY);
      }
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
      if (RotationDirection != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(RotationDirection);
      }
      if (centerX_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(CenterX);
      }
      if (centerY_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(CenterY);
      }
      if (endX_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(EndX);
      }
      if (endY_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(EndY);
      }
      size += targetAxesIndices_.CalculateSize(_repeated_targetAxesIndices_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [DebuggerNonUserCode()]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(StreamArcRequest other) {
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
      if (other.RotationDirection != 0) {
        RotationDirection = other.RotationDirection;
      }
      if (other.centerX_ != null) {
        if (centerX_ == null) {
          CenterX = new global::Mimelia.Motion.Protobufs.Measurement();
        }
        CenterX.MergeFrom(other.CenterX);
      }
      if (other.centerY_ != null) {
        if (centerY_ == null) {
          CenterY = new global::Mimelia.Motion.Protobufs.Measurement();
        }
        CenterY.MergeFrom(other.CenterY);
      }
      if (other.endX_ != null) {
        if (endX_ == null) {
          EndX = new global::Mimelia.Motion.Protobufs.Measurement();
        }
        EndX.MergeFrom(other.EndX);
      }
      if (other.endY_ != null) {
        if (endY_ == null) {
          EndY = new global::Mimelia.Motion.Protobufs.Measurement();
        }
        EndY.MergeFrom(other.EndY);
      }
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
            type_ = (global::Mimelia.Motion.Protobufs.StreamArcRequest.Types.Type) input.ReadEnum();
            break;
          }
          case 40: {
            RotationDirection = input.ReadInt32();
            break;
          }
          case 50: {
            if (centerX_ == null) {
              CenterX = new global::Mimelia.Motion.Protobufs.Measurement();
            }
            input.ReadMessage(CenterX);
            break;
          }
          case 58: {
            if (centerY_ == null) {
              CenterY = new global::Mimelia.Motion.Protobufs.Measurement();
            }
            input.ReadMessage(CenterY);
            break;
          }
          case 66: {
            if (endX_ == null) {
              EndX = new global::Mimelia.Motion.Protobufs.Measurement();
            }
            input.ReadMessage(EndX);
            break;
          }
          case 74: {
            if (endY_ == null) {
              EndY = new global::Mimelia.Motion.Protobufs.Measurement();
            }
            input.ReadMessage(EndY);
            break;
          }
          case 82:
          case 80: {
            targetAxesIndices_.AddEntriesFrom(ref input, _repeated_targetAxesIndices_codec);
            break;
          }
        }
      }
    }
  }

}
