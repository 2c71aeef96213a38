/*
 * Reads and writes the 16-byte header of a firmware offer BIN file and exposes its packed fields.
 * The constructor reads a component word, four version bytes, a hardware-variant mask and a
 * product word. Save writes them back in the same order, so an unchanged Offer reproduces the
 * header. ComponentInfo and ProductInfo each wrap one 32-bit word whose bit fields are read and
 * written through ReadBits and SetBits, with the word holding the current value. VersionNew
 * decodes the version bytes from the file, while Version works from a separate field set only by
 * its own setter.
 */
using System;
using System.IO;

namespace IXVEVO.HPDocks
{
    /// <summary>
    /// Offer BIN class object.
    /// Use to Read to or Write from the BIN file
    /// </summary>
    public class Offer
    {
        uint version;
        int versionBase;
        /// <summary>
        /// Filled from bytes 4 to 7 of the file, Revision first; VersionNew and Save use these, not
        /// version.
        /// </summary>
        byte MajorVersion, MinorVersion, Build, Revision;
        uint hwVariantMask;
        public ProductInfo ProductInformation { get; set; }
        public System.Version Version
        {
            get
            {
                // Each byte's hex digits are parsed as decimal, so 0x12 becomes 12, and a byte
                // such as 0x1A throws FormatException.
                return new System.Version(Convert.ToInt32((((byte)(version >> 24)).ToString("X"))),
                    Convert.ToInt32((((byte)(version >> 16)).ToString("X"))),
                    Convert.ToInt32((((byte)(version >> 8)).ToString("X"))),
                    Convert.ToInt32((((byte)version).ToString("X"))));
            }
            set
            {
                version = (uint)((value.Revision) | ((value.Build) << 8) | ((value.Minor) << 16) | ((value.Major) << 24));
            }
        }

        public System.Version VersionNew { 

            get {
                // Each byte's hex digits are parsed in versionBase. Base 16 turns 0x1A into 26,
                // its plain value, while base 10 turns 0x12 into 12 and throws on 0x1A. Only bases
                // 2, 8, 10 and 16 are accepted.
                return new System.Version( Convert.ToInt32((MajorVersion.ToString("X")), versionBase),
                    Convert.ToInt32((MinorVersion.ToString("X")), versionBase),
                    Convert.ToInt32((Build.ToString("X")), versionBase),
                    Convert.ToInt32((Revision.ToString("X")), versionBase));

            }
            set {
                // Convert.ToByte throws OverflowException outside 0 to 255, including the -1 of a
                // Version built without Build or Revision. Values are stored as plain bytes, so
                // they read back unchanged with versionBase 16.
                MajorVersion = Convert.ToByte(value.Major);
                MinorVersion = Convert.ToByte(value.Minor);
                Build = Convert.ToByte(value.Build);
                Revision = Convert.ToByte(value.Revision);
            }
        }
        public ComponentInfo ComponentInformation { get; set; }


        /// <summary>
        /// Offer BIN class object Instantiation method/constructor.
        /// </summary>
        /// <param name="binFilePath">The full path to the Firmware Offer BIN file to be read or write.</param>
        /// <param name="versionFormatBase">Version format base value expected.</param>
        /// <exception cref="System.IO.FileNotFoundException"></exception>
        public Offer(string binFilePath, int versionFormatBase)
        {
            if (!File.Exists(binFilePath))
            {
                throw new FileNotFoundException("Bin file could not be found at: " + binFilePath);
            }

            // Not validated here; an unsupported base fails only when VersionNew is read.
            versionBase = versionFormatBase;

            // The header is 16 bytes, read little-endian. A shorter file throws
            // EndOfStreamException, and the file is closed all the same.
            using FileStream stream = File.OpenRead(binFilePath);
            using BinaryReader reader = new BinaryReader(stream);

            // The read order is the file layout and must match the write order in Save.
            ComponentInformation = new ComponentInfo(reader.ReadUInt32());
            Revision = reader.ReadByte();
            Build = reader.ReadByte();
            MinorVersion = reader.ReadByte();
            MajorVersion = reader.ReadByte();
            hwVariantMask = reader.ReadUInt32();
            ProductInformation = new ProductInfo(reader.ReadUInt32());

            reader.Close();
            stream.Close();
                        
        }

        /// <summary>
        /// Use this method to create and write the BIN file (from the object) to binFilePath.
        /// </summary>
        /// <param name="binFilePath">The full path to the Firmware Offer BIN file to be write.</param>
        public void Save(string binFilePath)
        {
            // FileMode.Create truncates an existing file, so only the 16 header bytes remain, even
            // when saving over the file that was read.
            FileStream stream = File.Open(binFilePath, FileMode.Create, FileAccess.Write);
            BinaryWriter writer = new BinaryWriter(stream);

            // Both info objects must be non-null; BinaryWriter writes little-endian, matching
            // BinaryReader.
            writer.Write(ComponentInformation.ToUInt32());
            writer.Write(Revision);
            writer.Write(Build);
            writer.Write(MinorVersion);
            writer.Write(MajorVersion);
            writer.Write(hwVariantMask);
            writer.Write(ProductInformation.ToUInt32());

            writer.Close();
            stream.Close();
        }

        /// <summary>
        /// Returns size bits starting at bit pos, counting from the least significant; word
        /// 0x12345678 with pos 16 and size 16 gives 0x1234.
        /// </summary>
        private static uint ReadBits(uint word, int pos, int size)
        {
            // size must be below 32, since C# masks the shift count and 1u << 32 is 1; every call
            // here uses 1 to 16 bits.
            var mask = ((1u << size) - 1u) << pos;
            return (word & mask) >> pos;
        }

        private static uint SetBits(uint word, uint value, int pos, int size)
        {
            var mask = ((1u << size) - 1u) << pos;

            // Clearing first stops old bits from surviving, and masking the shifted value drops
            // bits of value beyond size. For example, word 0xFF, value 5, pos 4 and size 2 give
            // mask 0x30, then 0xCF after clearing, and 0xDF after OR-ing in 0x10.
            word &= ~mask;
            word |= ((value << pos) & mask);

            return word;
        }

        /// <summary>
        /// Represents product information part of the Firmware BIN
        /// </summary>
        public class ProductInfo
        {
            /// <summary>
            /// Layout, low bit first: protocol revision 0-3, bank 4-5, reserved2 6-7, milestone
            /// 8-10, reserved1 11-15, product id 16-31. These caches are refreshed by each getter
            /// and setter; _word is what ToUInt32 returns.
            /// </summary>
            uint protocolRevision, bank, reserved2, milestone, reserved1, productId;
            uint _word;

            public uint ProductId
            {
                get
                {
                    productId = ReadBits(_word, 16, 16);
                    return productId;
                }
                set
                {
                    productId = value;
                    _word = SetBits(_word, productId, 16, 16);
                }
            }

            public uint Reserved1
            {
                get
                {
                    reserved1 = ReadBits(_word, 11, 5);
                    return reserved1;
                }
                set
                {
                    reserved1 = value;
                    _word = SetBits(_word, reserved1, 11, 5);
                }
            }

            public uint Milestone
            {
                get
                {
                    milestone = ReadBits(_word, 8, 3);
                    return milestone;
                }
                set
                {
                    milestone = value;
                    _word = SetBits(_word, milestone, 8, 3);
                }
            }

            public uint Reserved2
            {
                get
                {
                    reserved2 = ReadBits(_word, 6, 2);
                    return reserved2;
                }
                set
                {
                    reserved2 = value;
                    _word = SetBits(_word, reserved2, 6, 2);
                }
            }

            public uint Bank
            {
                get
                {
                    bank = ReadBits(_word, 4, 2);
                    return bank;
                }
                set
                {
                    bank = value;
                    _word = SetBits(_word, bank, 4, 2);
                }
            }

            public uint ProtocolRevision
            {
                get
                {
                    protocolRevision = ReadBits(_word, 0, 4);
                    return protocolRevision;
                }
                set
                {
                    protocolRevision = value;
                    _word = SetBits(_word, protocolRevision, 0, 4);
                }
            }

            /// <summary>
            /// For 0x00420135 this yields product id 0x42, milestone 1, bank 3, protocol revision 5
            /// and both reserved fields 0.
            /// </summary>
            public ProductInfo(uint word)
            {
                _word = word;
                productId = ReadBits(_word, 16, 16);
                reserved1 = ReadBits(_word, 11, 5);
                milestone = ReadBits(_word, 8, 3);
                reserved2 = ReadBits(_word, 6, 2);
                bank = ReadBits(_word, 4, 2);
                protocolRevision = ReadBits(_word, 0, 4);
            }

            public uint ToUInt32()
            {
                return _word;
            }
        }

        /// <summary>
        /// Represents Component information part of the Firmware BIN.
        /// </summary>
        public class ComponentInfo
        {
            /// <summary>
            /// Layout, low bit first: segment number 0-7, reserved0 8-13, immediate-reset flag 14,
            /// ignore-version flag 15, component id 16-23, token 24-31.
            /// </summary>
            uint segmentNumber;
            uint reserved0;
            bool forceImmediateReset;
            bool forceIgnoreVersion;
            uint componentId;
            uint token;
            uint _word;

            public uint SegmentNumber
            {
                get
                {
                    segmentNumber = ReadBits(_word, 0, 8);
                    return segmentNumber;
                }
                set
                {
                    segmentNumber = value;
                    _word = SetBits(_word, segmentNumber, 0, 8);
                }
            }

            public uint Reserved0
            {
                get
                {
                    reserved0 = ReadBits(_word, 8, 6);
                    return reserved0;
                }
                set
                {
                    reserved0 = value;
                    _word = SetBits(_word, reserved0, 8, 6);
                }
            }

            /// <summary>
            /// True when bit 15 is 1; the getter reads _word directly, not the cached flag.
            /// </summary>
            public bool ForceUpdate
            {
                get
                {
                    return Convert.ToBoolean(ReadBits(_word, 15, 1));
                }
                set
                {
                    forceIgnoreVersion = value;
                    _word = SetBits(_word, Convert.ToUInt32(forceIgnoreVersion), 15, 1);
                }
            }




            /// <summary>
            /// Inverts bit 14: a clear bit reads as true, and setting true clears it, while
            /// forceImmediateReset holds the raw bit as in the constructor.
            /// </summary>
            public bool Stage
            {
                get
                {
                    return !Convert.ToBoolean(ReadBits(_word, 14, 1));
                }
                set
                {
                    forceImmediateReset = !value;
                    _word = SetBits(_word, Convert.ToUInt32(forceImmediateReset), 14, 1);
                }
            }

            public uint ComponentId
            {
                get
                {
                    componentId = ReadBits(_word, 16, 8);
                    return componentId;
                }
                set
                {
                    componentId = value;
                    _word = SetBits(_word, componentId, 16, 8);
                }
            }

            public uint Token
            {
                get
                {
                    token = ReadBits(_word, 24, 8);
                    return token;
                }
                set
                {
                    token = value;
                    _word = SetBits(_word, token, 24, 8);
                }
            }

            /// <summary>
            /// For 0xAB12C005 this gives token 0xAB, component id 0x12, and both flag bits set, so
            /// ForceUpdate is true and Stage false; reserved0 is 0 and segment number 5.
            /// </summary>
            public ComponentInfo(uint word)
            {
                _word = word;
                token = ReadBits(_word, 24, 8);
                componentId = ReadBits(_word, 16, 8);
                forceIgnoreVersion = Convert.ToBoolean(ReadBits(_word, 15, 1));
                forceImmediateReset = Convert.ToBoolean(ReadBits(_word, 14, 1));
                reserved0 = ReadBits(_word, 8, 6);
                segmentNumber = ReadBits(_word, 0, 8);
            }

            /// <summary>
            /// Returns the word with any setter changes; Save writes it as the first four bytes.
            /// </summary>
            public uint ToUInt32()
            {
                return _word;
            }
           
        }
    }
}
