/*
 * Defines three protobuf message classes, each carrying the same three int32 ids (InterfaceId,
 * Device, StreamId) plus one extra field 4 or 5: a list of doubles, a double Time with a string
 * Unit, or a bool flag. Writing and reading go through Google.Protobuf's buffer interface. WriteTo
 * and MergeFrom(CodedInputStream) hand off to the library, which calls back into InternalWriteTo
 * and InternalMergeFrom to handle one tag at a time. Proto3 rules apply throughout: a field
 * holding 0, false or "" is not written, not hashed and not copied by MergeFrom, and unrecognised
 * tags are kept in _unknownFields. CalculateSize must agree byte for byte with InternalWriteTo, so
 * a change to one needs the same change to the other.
 */
using System;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Mimelia.Motion.Protobufs {
    /// <summary>
    /// Message with the three ids plus a repeated double Values as field 4.
    /// </summary>
    internal sealed class StreamSetAllAnalogOutputsRequest : IMessage<StreamSetAllAnalogOutputsRequest>, IEquatable<StreamSetAllAnalogOutputsRequest>, IDeepCloneable<StreamSetAllAnalogOutputsRequest>, IBufferMessage {
        /// <summary>
        /// The shared parser's factory makes an empty instance, so each parse fills a fresh message
        /// through InternalMergeFrom.
        /// </summary>
        private static readonly MessageParser<StreamSetAllAnalogOutputsRequest> _parser = new MessageParser<StreamSetAllAnalogOutputsRequest>(() => new StreamSetAllAnalogOutputsRequest());
        /// <summary>
        /// Holds fields read from the wire whose tags this class does not recognise. It stays null
        /// until one is met, so the writing, sizing and hashing code test for null before using it.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        public static MessageParser<StreamSetAllAnalogOutputsRequest> Parser { get { return _parser; } }

        public static MessageDescriptor Descriptor {
            // Looks the schema descriptor up by its position in MainReflection's message list, so
            // this index has to stay in step with the order of messages in that descriptor.
            get { return MainReflection.Descriptor.MessageTypes[112]; }
        }

        MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        public StreamSetAllAnalogOutputsRequest() {
        }

        public StreamSetAllAnalogOutputsRequest(StreamSetAllAnalogOutputsRequest other) : this() {
            interfaceId_ = other.interfaceId_;
            device_ = other.device_;
            streamId_ = other.streamId_;
            // Values is cloned, not shared, so adding to the copy leaves the source list
            // untouched; the elements are doubles, so copying the list copies the data.
            values_ = other.values_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        public StreamSetAllAnalogOutputsRequest Clone() {
            return new StreamSetAllAnalogOutputsRequest(this);
        }

        public const int InterfaceIdFieldNumber = 1;
        private int interfaceId_;
        public int InterfaceId {
            get { return interfaceId_; }
            set { interfaceId_ = value; }
        }

        public const int DeviceFieldNumber = 2;
        private int device_;
        public int Device {
            get { return device_; }
            set { device_ = value; }
        }

        public const int StreamIdFieldNumber = 3;
        private int streamId_;
        public int StreamId {
            get { return streamId_; }
            set { streamId_ = value; }
        }

        public const int ValuesFieldNumber = 4;
        /// <summary>
        /// Tag 34 is field 4 with wire type 2 (4 &lt;&lt; 3 | 2), so values are written packed: one
        /// tag, a byte length, then 8 bytes per double.
        /// </summary>
        private static readonly FieldCodec<double> _repeated_values_codec = FieldCodec.ForDouble(34);
        private readonly RepeatedField<double> values_ = new RepeatedField<double>();
        public RepeatedField<double> Values {
            get { return values_; }
        }

        public override bool Equals(object other) {
            return Equals(other as StreamSetAllAnalogOutputsRequest);
        }

        public bool Equals(StreamSetAllAnalogOutputsRequest other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (InterfaceId != other.InterfaceId) return false;
            if (Device != other.Device) return false;
            if (StreamId != other.StreamId) return false;
            // RepeatedField equality compares element by element in order, so [1, 2] and [2, 1]
            // are not equal.
            if (!values_.Equals(other.values_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode() {
            // Starts at 1 and XORs in each non-default field, so messages that Equals treats as
            // equal hash the same; zero ids are skipped.
            int hash = 1;
            if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
            if (Device != 0) hash ^= Device.GetHashCode();
            if (StreamId != 0) hash ^= StreamId.GetHashCode();
            hash ^= values_.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        public void WriteTo(CodedOutputStream output) {
            // The library wraps the stream in a WriteContext and calls InternalWriteTo below.
            output.WriteRawMessage(this);
        }

        /// <summary>
        /// Writes fields in number order, each as a tag byte and then its value. A tag is the field
        /// number shifted left by 3 plus the wire type, so 8, 16 and 24 are fields 1, 2 and 3 as
        /// varints. Zero ids are left out, because proto3 reads a missing field as 0.
        /// </summary>
        void IBufferMessage.InternalWriteTo(ref WriteContext output) {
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
            // Writes nothing when Values is empty; otherwise it writes one packed block, e.g.
            // three doubles take 1 tag + 1 length + 24 bytes = 26 bytes.
            values_.WriteTo(ref output, _repeated_values_codec);
            // Unknown fields go last, so a message parsed from data with fields this class lacks
            // is written back with those fields intact.
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        /// <summary>
        /// Must return exactly the number of bytes InternalWriteTo emits. Each id costs 1 tag byte
        /// plus its varint: InterfaceId 300 takes 2 bytes, for 3 in all, while a negative int32 is
        /// sign-extended to 10 bytes, for 11.
        /// </summary>
        public int CalculateSize() {
            int size = 0;
            if (InterfaceId != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(InterfaceId);
            }
            if (Device != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(Device);
            }
            if (StreamId != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(StreamId);
            }
            size += values_.CalculateSize(_repeated_values_codec);
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        /// <summary>
        /// Overlays other onto this message. Ids are copied only when nonzero, so merging cannot
        /// reset an id back to 0, and a null other is ignored.
        /// </summary>
        public void MergeFrom(StreamSetAllAnalogOutputsRequest other) {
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
            // Appends rather than replaces: merging [2, 3] into [1] gives [1, 2, 3].
            values_.Add(other.values_);
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// Reads into this message without clearing it first, so fields already set stay unless the
        /// input overwrites them, and Values grows.
        /// </summary>
        public void MergeFrom(CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        /// <summary>
        /// Reads tags until ReadTag returns 0 at the end of input. When a field appears twice, the
        /// last value wins for ids and Values appends, matching MergeFrom.
        /// </summary>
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
                        StreamId = input.ReadInt32();
                        break;
                    // Both encodings of field 4 are accepted: 33 is a single unpacked double (wire
                    // type 1) and 34 is a packed run, and AddEntriesFrom appends in either case.
                    case 33:
                    case 34:
                        values_.AddEntriesFrom(ref input, _repeated_values_codec);
                        break;
                    default:
                        // Any other tag, including a known field number with an unexpected wire
                        // type, is stored rather than rejected.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Message with the three ids plus a double Time as field 4 and a string Unit as field 5.
    /// </summary>
    internal sealed class StreamWaitRequest : IMessage<StreamWaitRequest>, IEquatable<StreamWaitRequest>, IDeepCloneable<StreamWaitRequest>, IBufferMessage {
        private static readonly MessageParser<StreamWaitRequest> _parser = new MessageParser<StreamWaitRequest>(() => new StreamWaitRequest());
        private UnknownFieldSet _unknownFields;

        public static MessageParser<StreamWaitRequest> Parser { get { return _parser; } }

        public static MessageDescriptor Descriptor {
            get { return MainReflection.Descriptor.MessageTypes[113]; }
        }

        MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        public StreamWaitRequest() {
        }

        /// <summary>
        /// Copies every field directly; strings are immutable in C#, so sharing unit_ is enough.
        /// </summary>
        public StreamWaitRequest(StreamWaitRequest other) : this() {
            interfaceId_ = other.interfaceId_;
            device_ = other.device_;
            streamId_ = other.streamId_;
            time_ = other.time_;
            unit_ = other.unit_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        public StreamWaitRequest Clone() {
            return new StreamWaitRequest(this);
        }

        public const int InterfaceIdFieldNumber = 1;
        private int interfaceId_;
        public int InterfaceId {
            get { return interfaceId_; }
            set { interfaceId_ = value; }
        }

        public const int DeviceFieldNumber = 2;
        private int device_;
        public int Device {
            get { return device_; }
            set { device_ = value; }
        }

        public const int StreamIdFieldNumber = 3;
        private int streamId_;
        public int StreamId {
            get { return streamId_; }
            set { streamId_ = value; }
        }

        public const int TimeFieldNumber = 4;
        private double time_;
        public double Time {
            get { return time_; }
            set { time_ = value; }
        }

        public const int UnitFieldNumber = 5;
        /// <summary>
        /// Starts as "" rather than null, so Unit.Length can be read without a null check
        /// throughout the class.
        /// </summary>
        private string unit_ = "";
        public string Unit {
            get { return unit_; }
            // A null value throws ArgumentNullException; assign "" to clear the field.
            set { unit_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public override bool Equals(object other) {
            return Equals(other as StreamWaitRequest);
        }

        public bool Equals(StreamWaitRequest other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (InterfaceId != other.InterfaceId) return false;
            if (Device != other.Device) return false;
            if (StreamId != other.StreamId) return false;
            // Compares Time by its bit pattern rather than with ==, so two NaN values with the
            // same bits count as equal, which keeps Equals in line with the bitwise hash below.
            if (!ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Time, other.Time)) return false;
            if (Unit != other.Unit) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode() {
            int hash = 1;
            if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
            if (Device != 0) hash ^= Device.GetHashCode();
            if (StreamId != 0) hash ^= StreamId.GetHashCode();
            if (Time != 0D) hash ^= ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Time);
            if (Unit.Length != 0) hash ^= Unit.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        public void WriteTo(CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        void IBufferMessage.InternalWriteTo(ref WriteContext output) {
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
            if (Time != 0D) {
                // Tag 33 is field 4 with wire type 1, a fixed 8-byte little-endian double.
                output.WriteRawTag(33);
                output.WriteDouble(Time);
            }
            if (Unit.Length != 0) {
                // Tag 42 is field 5 with wire type 2: a length varint followed by the UTF-8 bytes.
                output.WriteRawTag(42);
                output.WriteString(Unit);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        public int CalculateSize() {
            int size = 0;
            if (InterfaceId != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(InterfaceId);
            }
            if (Device != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(Device);
            }
            if (StreamId != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(StreamId);
            }
            if (Time != 0D) {
                // A double always takes 8 bytes on the wire, so a nonzero Time costs 1 tag byte
                // plus 8, whatever its value.
                size += 1 + 8;
            }
            if (Unit.Length != 0) {
                // ComputeStringSize counts the length prefix plus the UTF-8 bytes, e.g. Unit "abc"
                // adds 1 + 1 + 3 = 5.
                size += 1 + CodedOutputStream.ComputeStringSize(Unit);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        /// <summary>
        /// As with the ids, Time and Unit are copied only when non-default, so a zero Time or empty
        /// Unit in other leaves this message's values in place.
        /// </summary>
        public void MergeFrom(StreamWaitRequest other) {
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
            if (other.Time != 0D) {
                Time = other.Time;
            }
            if (other.Unit.Length != 0) {
                Unit = other.Unit;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        /// <summary>
        /// Same loop as in the other messages; a repeated Time or Unit tag overwrites, so the last
        /// occurrence wins.
        /// </summary>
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
                        StreamId = input.ReadInt32();
                        break;
                    case 33:
                        Time = input.ReadDouble();
                        break;
                    case 42:
                        Unit = input.ReadString();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Message with the three ids plus a bool ThrowErrorOnFault as field 4.
    /// </summary>
    internal sealed class StreamWaitUntilIdleRequest : IMessage<StreamWaitUntilIdleRequest>, IEquatable<StreamWaitUntilIdleRequest>, IDeepCloneable<StreamWaitUntilIdleRequest>, IBufferMessage {
        private static readonly MessageParser<StreamWaitUntilIdleRequest> _parser = new MessageParser<StreamWaitUntilIdleRequest>(() => new StreamWaitUntilIdleRequest());
        private UnknownFieldSet _unknownFields;

        public static MessageParser<StreamWaitUntilIdleRequest> Parser { get { return _parser; } }

        public static MessageDescriptor Descriptor {
            get { return MainReflection.Descriptor.MessageTypes[114]; }
        }

        MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        public StreamWaitUntilIdleRequest() {
        }

        public StreamWaitUntilIdleRequest(StreamWaitUntilIdleRequest other) : this() {
            interfaceId_ = other.interfaceId_;
            device_ = other.device_;
            streamId_ = other.streamId_;
            throwErrorOnFault_ = other.throwErrorOnFault_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        public StreamWaitUntilIdleRequest Clone() {
            return new StreamWaitUntilIdleRequest(this);
        }

        public const int InterfaceIdFieldNumber = 1;
        private int interfaceId_;
        public int InterfaceId {
            get { return interfaceId_; }
            set { interfaceId_ = value; }
        }

        public const int DeviceFieldNumber = 2;
        private int device_;
        public int Device {
            get { return device_; }
            set { device_ = value; }
        }

        public const int StreamIdFieldNumber = 3;
        private int streamId_;
        public int StreamId {
            get { return streamId_; }
            set { streamId_ = value; }
        }

        public const int ThrowErrorOnFaultFieldNumber = 4;
        private bool throwErrorOnFault_;
        public bool ThrowErrorOnFault {
            get { return throwErrorOnFault_; }
            set { throwErrorOnFault_ = value; }
        }

        public override bool Equals(object other) {
            return Equals(other as StreamWaitUntilIdleRequest);
        }

        public bool Equals(StreamWaitUntilIdleRequest other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (InterfaceId != other.InterfaceId) return false;
            if (Device != other.Device) return false;
            if (StreamId != other.StreamId) return false;
            if (ThrowErrorOnFault != other.ThrowErrorOnFault) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode() {
            int hash = 1;
            if (InterfaceId != 0) hash ^= InterfaceId.GetHashCode();
            if (Device != 0) hash ^= Device.GetHashCode();
            if (StreamId != 0) hash ^= StreamId.GetHashCode();
            // Only a true flag changes the hash, matching the write path, where false is not sent.
            if (ThrowErrorOnFault) hash ^= ThrowErrorOnFault.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        public void WriteTo(CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        void IBufferMessage.InternalWriteTo(ref WriteContext output) {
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
            if (ThrowErrorOnFault) {
                // Tag 32 is field 4 as a varint; true goes out as the single byte 1, which is why
                // CalculateSize adds 1 + 1.
                output.WriteRawTag(32);
                output.WriteBool(ThrowErrorOnFault);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        /// <summary>
        /// Largest result is all three ids negative plus a true flag: 3 × 11 + 2 = 35 bytes, plus
        /// any unknown fields.
        /// </summary>
        public int CalculateSize() {
            int size = 0;
            if (InterfaceId != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(InterfaceId);
            }
            if (Device != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(Device);
            }
            if (StreamId != 0) {
                size += 1 + CodedOutputStream.ComputeInt32Size(StreamId);
            }
            if (ThrowErrorOnFault) {
                size += 1 + 1;
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        public void MergeFrom(StreamWaitUntilIdleRequest other) {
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
            // A false flag in other cannot clear a true flag here, since only true is copied.
            if (other.ThrowErrorOnFault) {
                ThrowErrorOnFault = other.ThrowErrorOnFault;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(CodedInputStream input) {
            input.ReadRawMessage(this);
        }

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
                        StreamId = input.ReadInt32();
                        break;
                    // ReadBool treats any nonzero varint as true.
                    case 32:
                        ThrowErrorOnFault = input.ReadBool();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
