/*
 * Holds the MS-DOS header field by field, together with the stub bytes that follow it, and reads
 * and writes them in the same fixed order. Read takes the 64-byte header, then treats every byte
 * up to e_lfanew as the stub. Write therefore reproduces the bytes up to the PE signature,
 * provided Stub's length still agrees with e_lfanew.
 */
using System.IO;

namespace NetPE.Core.Pe
{
    /// <summary>
    /// The MS-DOS header at the start of an image, and the stub program between it and the PE
    /// signature that e_lfanew points at.
    /// </summary>
    public class DOSHeader
    {
        private ushort magic, cblp, cp, crlc, cparhdr, minalloc, maxalloc, ss, sp, csum, ip, cs, lfarlc, ovno, oemid, oeminfo;
        /// <summary>
        /// The reserved arrays hold 4 and 10 words. Read fills them in place, but Write writes
        /// whatever arrays the setters hold, so an array of another length moves e_lfanew and
        /// everything after it.
        /// </summary>
        private ushort[] res = new ushort[4];
        private ushort[] res2 = new ushort[10];
        private uint lfanew;
        private byte[] stub;

        public ushort e_magic { get { return magic; } set { magic = value; } }
        public ushort e_cblp { get { return cblp; } set { cblp = value; } }
        public ushort e_cp { get { return cp; } set { cp = value; } }
        public ushort e_crlc { get { return crlc; } set { crlc = value; } }
        public ushort e_cparhdr { get { return cparhdr; } set { cparhdr = value; } }
        public ushort e_minalloc { get { return minalloc; } set { minalloc = value; } }
        public ushort e_maxalloc { get { return maxalloc; } set { maxalloc = value; } }
        public ushort e_ss { get { return ss; } set { ss = value; } }
        public ushort e_sp { get { return sp; } set { sp = value; } }
        public ushort e_csum { get { return csum; } set { csum = value; } }
        public ushort e_ip { get { return ip; } set { ip = value; } }
        public ushort e_cs { get { return cs; } set { cs = value; } }
        public ushort e_lfarlc { get { return lfarlc; } set { lfarlc = value; } }
        public ushort e_ovno { get { return ovno; } set { ovno = value; } }
        public ushort[] e_res { get { return res; } set { res = value; } }
        public ushort e_oemid { get { return oemid; } set { oemid = value; } }
        public ushort e_oeminfo { get { return oeminfo; } set { oeminfo = value; } }
        public ushort[] e_res2 { get { return res2; } set { res2 = value; } }
        public uint e_lfanew { get { return lfanew; } set { lfanew = value; } }
        public byte[] Stub { get { return stub; } set { stub = value; } }

        internal void Read(BinaryReader r)
        {
            magic = r.ReadUInt16(); cblp = r.ReadUInt16(); cp = r.ReadUInt16(); crlc = r.ReadUInt16();
            cparhdr = r.ReadUInt16(); minalloc = r.ReadUInt16(); maxalloc = r.ReadUInt16(); ss = r.ReadUInt16();
            sp = r.ReadUInt16(); csum = r.ReadUInt16(); ip = r.ReadUInt16(); cs = r.ReadUInt16();
            lfarlc = r.ReadUInt16(); ovno = r.ReadUInt16();
            for (int i = 0; i < res.Length; i++)
                res[i] = r.ReadUInt16();
            oemid = r.ReadUInt16(); oeminfo = r.ReadUInt16();
            for (int i = 0; i < res2.Length; i++)
                res2[i] = r.ReadUInt16();
            lfanew = r.ReadUInt32();
            // The header is 0x40 bytes, so the stub runs from there to e_lfanew. For example,
            // e_lfanew 0x80 gives a 64-byte stub, and a value of 0x40 or less gives no stub at
            // all.
            stub = r.ReadBytes(lfanew > 0x40 ? (int)lfanew - 0x40 : 0);
        }

        internal void Write(BinaryWriter w)
        {
            foreach (ushort v in new ushort[] { magic, cblp, cp, crlc, cparhdr, minalloc, maxalloc, ss, sp, csum, ip, cs, lfarlc, ovno })
                w.Write(v);
            foreach (ushort v in res)
                w.Write(v);
            w.Write(oemid); w.Write(oeminfo);
            foreach (ushort v in res2)
                w.Write(v);
            w.Write(lfanew);
            // The stub is written last, leaving the writer at 0x40 + Stub.Length, which lands on
            // the PE signature only while that equals e_lfanew. Stub stays null until Read or the
            // setter assigns it, and BinaryWriter throws on a null array.
            w.Write(stub);
        }
    }
}
