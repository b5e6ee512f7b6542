using System.IO;
using System.Security.Cryptography.Pkcs;
using NetPE.Core.Pe;

namespace NetPE.Core.DataDirectories
{
    public enum CertificateType : ushort
    {
        X509 = 1,
        PkcsSignedData = 2,
        Reserved1 = 3,
        TsStackSigned = 4
    }

    /// <summary>
    /// The attribute certificate table. Its entry's address is a file offset, not an RVA, so
    /// PeFile reads it when it opens the file and writes it back after the last section when it
    /// saves; each WIN_CERTIFICATE is padded to 8 bytes.
    /// </summary>
    public class CertificateDirectory : ListDataDirectory<CertificateDirectory.CertificateEntry>
    {
        internal CertificateDirectory(DataDirectoryEntry entry)
            : base(entry)
        {
        }

        public class CertificateEntry
        {
            private ushort revision = 0x200;
            private CertificateType certificateType = CertificateType.PkcsSignedData;
            private byte[] certificateData = new byte[0];

            public ushort Revision { get { return revision; } set { revision = value; } }
            public CertificateType CertificateType { get { return certificateType; } set { certificateType = value; } }
            public byte[] CertificateData { get { return certificateData; } set { certificateData = value; } }

            /// <summary>
            /// Decodes CertificateData as PKCS#7 SignedData.
            /// </summary>
            public SignedData LoadCertificate()
            {
                return new SignedData(certificateData);
            }
        }

        internal void ReadFrom(BinaryReader r)
        {
            long end = r.BaseStream.Position + Entry.Size;
            while (r.BaseStream.Position + 8 <= end)
            {
                long start = r.BaseStream.Position;
                uint length = r.ReadUInt32();
                CertificateEntry e = new CertificateEntry();
                e.Revision = r.ReadUInt16();
                e.CertificateType = (CertificateType)r.ReadUInt16();
                e.CertificateData = r.ReadBytes((int)length - 8);
                Add(e);
                r.BaseStream.Position = start + PeFile.Align(length, 8);
            }
        }

        internal void WriteTo(BinaryWriter w)
        {
            foreach (CertificateEntry e in this)
            {
                uint length = 8 + (uint)e.CertificateData.Length;
                w.Write(length);
                w.Write(e.Revision);
                w.Write((ushort)e.CertificateType);
                w.Write(e.CertificateData);
                w.Write(new byte[PeFile.Align(length, 8) - length]);
            }
        }

        protected override void Read(VirtualReader r)
        {
            ReadFrom(r);
        }

        protected override void Write(VirtualWriter w)
        {
            WriteTo(w);
        }

        public override uint GetDirectorySize()
        {
            uint size = 0;
            foreach (CertificateEntry e in this)
                size += PeFile.Align(8 + (uint)e.CertificateData.Length, 8);
            return size;
        }

        public override uint GetTotalSize()
        {
            return GetDirectorySize();
        }
    }

    /// <summary>
    /// A PKCS#7 SignedData certificate, decoded and encoded by SignedCms.
    /// </summary>
    public class SignedData
    {
        private SignedCms cms = new SignedCms();

        internal SignedData(byte[] data)
        {
            cms.Decode(data);
        }

        /// <summary>
        /// The number of signatures; lowering it removes the last ones. Adding one needs the
        /// signer's key, so a higher value changes nothing.
        /// </summary>
        public uint SignerCount
        {
            get { return (uint)cms.SignerInfos.Count; }
            set
            {
                while (cms.SignerInfos.Count > value)
                    cms.RemoveSignature(cms.SignerInfos.Count - 1);
            }
        }

        public void Save(out byte[] data)
        {
            data = cms.Encode();
        }
    }
}
