/*
 * Defines three Google.Protobuf message classes: a container holding two repeated lists, whose
 * elements are a string-plus-int32 pair and a string, double and nested Measurement triple.
 * Writing runs from WriteTo into WriteRawMessage, which calls each InternalWriteTo to emit set
 * fields in field-number order. Parsing runs from MergeFrom into ReadRawMessage, whose
 * InternalMergeFrom loop dispatches on wire tags. The container hands each list element to the
 * element type's static Parser through a FieldCodec, so the classes nest during both reads and
 * writes. Scalar fields holding proto3 defaults are neither written, hashed nor merged.
 * Unrecognised tags are kept in _unknownFields so they survive a round trip.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Mimelia.Motion.Protobufs {

  #region Messages
  /// <summary>
  /// Container message with two repeated message fields and no scalars, so its equality, hash, size
  /// and merge all work through the RepeatedField helpers and the element codecs declared below.
  /// </summary>
  internal sealed class TranslatorConfig : pb::IMessage<TranslatorConfig>, pb::IBufferMessage {
    /// <summary>
    /// One static parser serves every parse; its factory lambda supplies a fresh empty instance
    /// into which each parse merges.
    /// </summary>
    private static readonly pb::MessageParser<TranslatorConfig> _parser = new pb::MessageParser<TranslatorConfig>(() => new TranslatorConfig());
    /// <summary>
    /// Stays null until the parse switch meets a tag it does not list, or a merge brings unknown
    /// fields in; every writer, sizer and hasher below checks for null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<TranslatorConfig> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks up the schema descriptor by its position in the generated reflection's MessageTypes
      // list, so the index has to match where this message sits in that list.
      get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[166]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TranslatorConfig() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TranslatorConfig(TranslatorConfig other) : this() {
      // Clones the two lists rather than sharing them, so appending to the copy leaves the source
      // unchanged; unknown fields are cloned for the same reason.
      axisMappings_ = other.axisMappings_.Clone();
      axisTransformations_ = other.axisTransformations_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TranslatorConfig Clone() {
      // Deep copy through the copy constructor; the result shares no list with this instance.
      return new TranslatorConfig(this);
    }

    /// <summary>Field number for the "axis_mappings" field.</summary>
    public const int AxisMappingsFieldNumber = 1;
    /// <summary>
    /// Tag 10 is field 1 with wire type 2 (length-delimited): (1 &lt;&lt; 3) | 2 = 10. The codec
    /// frames each element with it and reads an element back with the element type's Parser.
    /// </summary>
    private static readonly pb::FieldCodec<global::Mimelia.Motion.Protobufs.TranslatorAxisMapping> _repeated_axisMappings_codec
        = pb::FieldCodec.ForMessage(10, global::Mimelia.Motion.Protobufs.TranslatorAxisMapping.Parser);
    /// <summary>
    /// Readonly and exposed without a setter, so callers edit the list in place and it is never
    /// null.
    /// </summary>
    private readonly pbc::RepeatedField<global::Mimelia.Motion.Protobufs.TranslatorAxisMapping> axisMappings_ = new pbc::RepeatedField<global::Mimelia.Motion.Protobufs.TranslatorAxisMapping>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Mimelia.Motion.Protobufs.TranslatorAxisMapping> AxisMappings {
      get { return axisMappings_; }
    }

    /// <summary>Field number for the "axis_transformations" field.</summary>
    public const int AxisTransformationsFieldNumber = 2;
    /// <summary>
    /// Tag 18 is field 2, also length-delimited: (2 &lt;&lt; 3) | 2 = 18.
    /// </summary>
    private static readonly pb::FieldCodec<global::Mimelia.Motion.Protobufs.TranslatorAxisTransformation> _repeated_axisTransformations_codec
        = pb::FieldCodec.ForMessage(18, global::Mimelia.Motion.Protobufs.TranslatorAxisTransformation.Parser);
    private readonly pbc::RepeatedField<global::Mimelia.Motion.Protobufs.TranslatorAxisTransformation> axisTransformations_ = new pbc::RepeatedField<global::Mimelia.Motion.Protobufs.TranslatorAxisTransformation>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::Mimelia.Motion.Protobufs.TranslatorAxisTransformation> AxisTransformations {
      get { return axisTransformations_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as TranslatorConfig);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(TranslatorConfig other) {
      // A null argument, including one produced by a failed cast in the object overload, is never
      // equal; the same reference returns true before any list is compared.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // RepeatedField equality compares counts and then elements in order, so the same entries in
      // a different order make two configs unequal.
      if(!axisMappings_.Equals(other.axisMappings_)) return false;
      if(!axisTransformations_.Equals(other.axisTransformations_)) return false;
      // Static object.Equals treats two null unknown-field sets as equal, so messages that never
      // saw unknown tags can still compare equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs each part in; equal messages have equal parts and therefore equal
      // hashes, though different messages can collide. The lists always contribute, even when
      // empty.
      int hash = 1;
      hash ^= axisMappings_.GetHashCode();
      hash ^= axisTransformations_.GetHashCode();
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
      // Delegates to the buffer-based path, which reaches InternalWriteTo below.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Writes every mappings entry, each with its own tag and length prefix, before any
      // transformations entry; an empty list writes nothing.
      axisMappings_.WriteTo(ref output, _repeated_axisMappings_codec);
      axisTransformations_.WriteTo(ref output, _repeated_axisTransformations_codec);
      // Unknown fields go last, after all known fields, written as they were read.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Has to add up to exactly the bytes InternalWriteTo emits, because a parent's length prefix
      // for this message is computed from it; each list counts one tag byte and a length varint
      // per element.
      int size = 0;
      size += axisMappings_.CalculateSize(_repeated_axisMappings_codec);
      size += axisTransformations_.CalculateSize(_repeated_axisTransformations_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(TranslatorConfig other) {
      // Merging null is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Appends the other message's entries after the existing ones instead of replacing them, so
      // merging a config with two mappings into one with two mappings leaves four.
      axisMappings_.Add(other.axisMappings_);
      axisTransformations_.Add(other.axisTransformations_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Delegates to ReadRawMessage, which drives InternalMergeFrom below; parsing merges into the
      // current contents rather than clearing them first.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the enclosing length-delimited message,
      // which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Any tag not matched below, including a known field number sent with a different wire
            // type, is stored raw so it is written back out unchanged.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each occurrence of tag 10 adds one element, so entries interleaved with tag 18
            // entries on the wire still land in their own lists in arrival order.
            axisMappings_.AddEntriesFrom(ref input, _repeated_axisMappings_codec);
            break;
          }
          case 18: {
            axisTransformations_.AddEntriesFrom(ref input, _repeated_axisTransformations_codec);
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Message pairing a string with a 32-bit integer; both are proto3 scalars, so an empty string
  /// and 0 count as unset.
  /// </summary>
  internal sealed class TranslatorAxisMapping : pb::IMessage<TranslatorAxisMapping>, pb::IBufferMessage {
    private static readonly pb::MessageParser<TranslatorAxisMapping> _parser = new pb::MessageParser<TranslatorAxisMapping>(() => new TranslatorAxisMapping());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<TranslatorAxisMapping> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[167]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TranslatorAxisMapping() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TranslatorAxisMapping(TranslatorAxisMapping other) : this() {
      // Both fields are immutable values, so copying them directly gives an independent copy.
      axisLetter_ = other.axisLetter_;
      axisIndex_ = other.axisIndex_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TranslatorAxisMapping Clone() {
      return new TranslatorAxisMapping(this);
    }

    /// <summary>Field number for the "axis_letter" field.</summary>
    public const int AxisLetterFieldNumber = 1;
    /// <summary>
    /// Starts empty rather than null, and the setter keeps it non-null, which lets the Length
    /// checks below run without null checks.
    /// </summary>
    private string axisLetter_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string AxisLetter {
      get { return axisLetter_; }
      set {
        // CheckNotNull throws ArgumentNullException for null, so clearing the field means
        // assigning an empty string.
        axisLetter_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "axis_index" field.</summary>
    public const int AxisIndexFieldNumber = 2;
    private int axisIndex_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int AxisIndex {
      get { return axisIndex_; }
      set {
        axisIndex_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as TranslatorAxisMapping);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(TranslatorAxisMapping other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (AxisLetter != other.AxisLetter) return false;
      if (AxisIndex != other.AxisIndex) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Fields at their defaults contribute nothing, so a message with both fields unset and no
      // unknown fields hashes to 1.
      if (AxisLetter.Length != 0) hash ^= AxisLetter.GetHashCode();
      if (AxisIndex != 0) hash ^= AxisIndex.GetHashCode();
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
      // An empty string writes nothing; a non-empty one writes tag 10 (field 1, length-delimited),
      // then its length and UTF-8 bytes.
      if (AxisLetter.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(AxisLetter);
      }
      if (AxisIndex != 0) {
        // Tag 16 is field 2 with wire type 0 (varint): (2 << 3) | 0 = 16.
        output.WriteRawTag(16);
        output.WriteInt32(AxisIndex);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (AxisLetter.Length != 0) {
        // One tag byte plus the length prefix plus the UTF-8 bytes; for "X" that is 1 + (1 + 1) =
        // 3.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(AxisLetter);
      }
      if (AxisIndex != 0) {
        // A negative int32 is sign-extended to a 10-byte varint, so AxisIndex = -1 costs 1 + 10 =
        // 11 bytes, while 5 costs 1 + 1 = 2.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(AxisIndex);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(TranslatorAxisMapping other) {
      if (other == null) {
        return;
      }
      // Only non-default values overwrite, so a merge cannot reset a field: merging a message
      // whose AxisIndex is 0 leaves an existing 3 in place.
      if (other.AxisLetter.Length != 0) {
        AxisLetter = other.AxisLetter;
      }
      if (other.AxisIndex != 0) {
        AxisIndex = other.AxisIndex;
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
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If the tag appears more than once, the last value read wins.
            AxisLetter = input.ReadString();
            break;
          }
          case 16: {
            // Reads the varint written under tag 16; a repeated tag overwrites the earlier value
            // here too.
            AxisIndex = input.ReadInt32();
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Message holding a string, a double and an optional nested Measurement; the nested field is
  /// tracked by null, so unlike the two scalars it can be told apart from a default value.
  /// </summary>
  internal sealed class TranslatorAxisTransformation : pb::IMessage<TranslatorAxisTransformation>, pb::IBufferMessage {
    private static readonly pb::MessageParser<TranslatorAxisTransformation> _parser = new pb::MessageParser<TranslatorAxisTransformation>(() => new TranslatorAxisTransformation());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<TranslatorAxisTransformation> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::Mimelia.Motion.Protobufs.MainReflection.Descriptor.MessageTypes[168]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TranslatorAxisTransformation() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TranslatorAxisTransformation(TranslatorAxisTransformation other) : this() {
      axisLetter_ = other.axisLetter_;
      scaling_ = other.scaling_;
      // The nested Measurement is cloned so copy and source never share it; null stays null,
      // keeping the field absent.
      translation_ = other.translation_ != null ? other.translation_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TranslatorAxisTransformation Clone() {
      return new TranslatorAxisTransformation(this);
    }

    /// <summary>Field number for the "axis_letter" field.</summary>
    public const int AxisLetterFieldNumber = 1;
    private string axisLetter_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string AxisLetter {
      get { return axisLetter_; }
      set {
        axisLetter_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "scaling" field.</summary>
    public const int ScalingFieldNumber = 2;
    private double scaling_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public double Scaling {
      get { return scaling_; }
      set {
        scaling_ = value;
      }
    }

    /// <summary>Field number for the "translation" field.</summary>
    public const int TranslationFieldNumber = 3;
    /// <summary>
    /// Null means absent; unlike AxisLetter the setter accepts null, so assigning null clears the
    /// field.
    /// </summary>
    private global::Mimelia.Motion.Protobufs.Measurement translation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Mimelia.Motion.Protobufs.Measurement Translation {
      get { return translation_; }
      set {
        translation_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as TranslatorAxisTransformation);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(TranslatorAxisTransformation other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (AxisLetter != other.AxisLetter) return false;
      // Compares the raw 64-bit patterns, so NaN equals a NaN with the same bits, while 0.0 and
      // -0.0 are not equal.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Scaling, other.Scaling)) return false;
      // object.Equals counts two nulls as equal and otherwise calls Measurement's own Equals.
      if (!object.Equals(Translation, other.Translation)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (AxisLetter.Length != 0) hash ^= AxisLetter.GetHashCode();
      // Uses the same bitwise comparer as Equals so the two agree; because -0.0 == 0D is true, a
      // negative zero is skipped here just as 0.0 is.
      if (Scaling != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Scaling);
      if (translation_ != null) hash ^= Translation.GetHashCode();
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
      if (AxisLetter.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(AxisLetter);
      }
      // Tag 17 is field 2 with wire type 1 (fixed 64-bit): (2 << 3) | 1 = 17. Since -0.0 == 0D is
      // true, a negative zero is skipped here like 0.0.
      if (Scaling != 0D) {
        output.WriteRawTag(17);
        output.WriteDouble(Scaling);
      }
      if (translation_ != null) {
        // Tag 26 is field 3, length-delimited: (3 << 3) | 2 = 26. WriteMessage prefixes the nested
        // bytes with their length, so an empty but non-null Measurement is still written as a
        // zero-length entry.
        output.WriteRawTag(26);
        output.WriteMessage(Translation);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (AxisLetter.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(AxisLetter);
      }
      if (Scaling != 0D) {
        // A double always takes one tag byte and exactly 8 payload bytes, whatever its value.
        size += 1 + 8;
      }
      if (translation_ != null) {
        // ComputeMessageSize adds the length varint to the nested message's own CalculateSize.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Translation);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(TranslatorAxisTransformation other) {
      if (other == null) {
        return;
      }
      if (other.AxisLetter.Length != 0) {
        AxisLetter = other.AxisLetter;
      }
      if (other.Scaling != 0D) {
        Scaling = other.Scaling;
      }
      // The nested message merges field by field instead of being replaced: a missing target is
      // first created empty, then the source's fields are merged into it.
      if (other.translation_ != null) {
        if (translation_ == null) {
          Translation = new global::Mimelia.Motion.Protobufs.Measurement();
        }
        Translation.MergeFrom(other.Translation);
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
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            AxisLetter = input.ReadString();
            break;
          }
          case 17: {
            // ReadDouble reads the 8 little-endian bytes that the fixed-64 wire type in tag 17
            // carries.
            Scaling = input.ReadDouble();
            break;
          }
          case 26: {
            // A second occurrence of tag 26 merges into the Measurement already read rather than
            // replacing it, following the protobuf rule for singular message fields.
            if (translation_ == null) {
              Translation = new global::Mimelia.Motion.Protobufs.Measurement();
            }
            // ReadMessage reads the length prefix and limits parsing to those bytes, so the nested
            // loop's ReadTag returns 0 at their end.
            input.ReadMessage(Translation);
            break;
          }
        }
      }
    }
  }
  #endregion

}

#endregion Designer generated code
