/*
 * Holds a list of double-precision offsets as a protobuf message and converts it to and from the
 * protobuf binary format. Parsing goes through Parser or MergeFrom(CodedInputStream), which both
 * reach InternalMergeFrom. Writing goes through WriteTo, which reaches InternalWriteTo.
 * CalculateSize must count exactly the bytes InternalWriteTo emits. Fields the message does not
 * recognise are kept in _unknownFields and written back after the offsets, so a parse-and-write
 * round trip keeps them.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace Mimelia.Motion.Protobufs {

    internal sealed class LockstepGetOffsetsResponse : pb::IMessage<LockstepGetOffsetsResponse>
    , pb::IBufferMessage {
      /// <summary>
      /// The parser builds an empty instance with the lambda and then merges the input into it, so
      /// parsing behaves like MergeFrom on a fresh message.
      /// </summary>
      private static readonly pb::MessageParser<LockstepGetOffsetsResponse> _parser = new pb::MessageParser<LockstepGetOffsetsResponse>(() => new LockstepGetOffsetsResponse());
      private pb::UnknownFieldSet _unknownFields;

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public static pb::MessageParser<LockstepGetOffsetsResponse> Parser { get { return _parser; } }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public static pbr::MessageDescriptor Descriptor {
        // Index 88 picks this message's entry from the MessageTypes list. It must stay in step
        // with that list's order, or reflection and JSON output would describe the wrong message.
        get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[88]; }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      pbr::MessageDescriptor pb::IMessage.Descriptor {
        get { return Descriptor; }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public LockstepGetOffsetsResponse() {
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public LockstepGetOffsetsResponse(LockstepGetOffsetsResponse other) : this() {
        // Cloning gives the copy its own list, so adding to one message's Offsets leaves the other
        // unchanged.
        offsets_ = other.offsets_.Clone();
        _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public LockstepGetOffsetsResponse Clone() {
        return new LockstepGetOffsetsResponse(this);
      }

      /// <summary>Field number for the "offsets" field.</summary>
      public const int OffsetsFieldNumber = 1;
      /// <summary>
      /// Tag 10 is field 1 with wire type 2 (1 &lt;&lt; 3 | 2), so the codec writes all offsets as
      /// one packed, length-delimited block of 8-byte values.
      /// </summary>
      private static readonly pb::FieldCodec<double> _repeated_offsets_codec
          = pb::FieldCodec.ForDouble(10);
      private readonly pbc::RepeatedField<double> offsets_ = new pbc::RepeatedField<double>();
      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public pbc::RepeatedField<double> Offsets {
        get { return offsets_; }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public override bool Equals(object other) {
        return Equals(other as LockstepGetOffsetsResponse);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public bool Equals(LockstepGetOffsetsResponse other) {
        if (ReferenceEquals(other, null)) {
          return false;
        }
        if (ReferenceEquals(other, this)) {
          return true;
        }
        // Lists compare element by element in order, so the same values in a different order make
        // the messages unequal.
        if(!offsets_.Equals(other.offsets_)) return false;
        return Equals(_unknownFields, other._unknownFields);
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public override int GetHashCode() {
        int hash = 1;
        hash ^= offsets_.GetHashCode();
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
        offsets_.WriteTo(ref output, _repeated_offsets_codec);
        if (_unknownFields != null) {
          _unknownFields.WriteTo(ref output);
        }
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public int CalculateSize() {
        int size = 0;
        size += offsets_.CalculateSize(_repeated_offsets_codec);
        if (_unknownFields != null) {
          size += _unknownFields.CalculateSize();
        }
        return size;
      }

      [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
      public void MergeFrom(LockstepGetOffsetsResponse other) {
        if (other == null) {
          return;
        }
        // Repeated fields append rather than replace: merging [1.5] into [0.5] gives [0.5, 1.5],
        // and duplicates are kept.
        offsets_.Add(other.offsets_);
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
        // ReadTag returns 0 at the end of the input, which ends the loop.
        while ((tag = input.ReadTag()) != 0) {
          switch(tag) {
            default:
              // Any tag other than the two below is stored as an unknown field, not dropped and
              // not treated as an error.
              _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
              break;
            // Both encodings of field 1 are accepted. Tag 10 is the packed form, and tag 9 (1 << 3
            // | 1) is a single unpacked 8-byte value, so input from either writer style is read.
            case 10:
            case 9: {
              offsets_.AddEntriesFrom(ref input, _repeated_offsets_codec);
              break;
            }
          }
        }
      }
    }

}
