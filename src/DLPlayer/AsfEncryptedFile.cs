using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace DLPlayer
{
    /// <summary>
    /// Reads the licence information of a protected ASF file from its header: the DRM header of the
    /// Extended Content Encryption Object and the WM/ContentDistributor descriptor. Everything is
    /// read in the constructor, so the stream may be closed afterwards.
    /// </summary>
    public class AsfEncryptedFile
    {
        public class LaInfo
        {
            public string la_url;
            public string content_distributor;
            public string cid;
        }

        static readonly Guid header_object = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C");
        static readonly Guid extended_content_encryption_object = new Guid("298AE614-2622-4C17-B935-DAE07EE9289C");
        static readonly Guid extended_content_description_object = new Guid("D2D0A440-E307-11D2-97F0-00A0C95EA850");

        LaInfo la_info = new LaInfo();

        /// <summary>
        /// Throws when the stream does not start with an ASF Header Object.
        /// </summary>
        public AsfEncryptedFile(Stream stream, long length)
        {
            BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);
            if (length < 30 || new Guid(reader.ReadBytes(16)) != header_object)
            {
                throw new InvalidDataException("Not an ASF file.");
            }
            long header_end = Math.Min(reader.ReadInt64(), length);
            uint count = reader.ReadUInt32();
            reader.ReadBytes(2);
            long pos = 30;
            for (uint i = 0; i < count && pos + 24 <= header_end; ++i)
            {
                stream.Seek(pos, SeekOrigin.Begin);
                Guid id = new Guid(reader.ReadBytes(16));
                long size = reader.ReadInt64();
                if (size < 24)
                {
                    throw new InvalidDataException("Broken ASF header.");
                }
                if (id == extended_content_encryption_object)
                {
                    ReadDrmHeader(reader.ReadBytes(reader.ReadInt32()));
                }
                else if (id == extended_content_description_object)
                {
                    ReadContentDescriptors(reader);
                }
                pos += size;
            }
        }

        /// <summary>
        /// The DRM header is a UTF-16LE WRMHEADER document; 4.x headers hold DATA/LA_URL, 2.x
        /// headers DATA/LAINFO.
        /// </summary>
        void ReadDrmHeader(byte[] data)
        {
            XElement wrmheader = XElement.Parse(Encoding.Unicode.GetString(data).Trim('\uFEFF', '\0'));
            XElement drm_data = wrmheader.Elements().FirstOrDefault(e => e.Name.LocalName == "DATA");
            la_info.la_url = GetValue(drm_data, "LA_URL") ?? GetValue(drm_data, "LAINFO");
            la_info.cid = GetValue(drm_data, "CID");
        }

        static string GetValue(XElement parent, string name)
        {
            XElement e = parent == null ? null : parent.Elements().FirstOrDefault(c => c.Name.LocalName == name);
            return e == null ? null : e.Value;
        }

        void ReadContentDescriptors(BinaryReader reader)
        {
            int count = reader.ReadUInt16();
            for (int i = 0; i < count; ++i)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16())).TrimEnd('\0');
                int value_type = reader.ReadUInt16();
                byte[] value = reader.ReadBytes(reader.ReadUInt16());
                if (value_type == 0 && name == "WM/ContentDistributor")
                {
                    la_info.content_distributor = Encoding.Unicode.GetString(value).TrimEnd('\0');
                }
            }
        }

        public LaInfo GetLaInfo()
        {
            return la_info;
        }
    }
}
