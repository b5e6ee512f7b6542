/*
 * Bit-field helpers for libdasm. Each method either tests one bit of a flag word, isolates a field
 * of a packed 32-bit value or of a ModRM or SIB byte, or reads 8, 16 or 32 bits from a byte array.
 * The field methods come in two kinds: some shift the field down to bit 0 and others only mask it
 * in place. Callers must compare against values of the matching kind.
 */
using System;

namespace NetPE.Disasm.x86.libdasm
{
    internal static class Macros
    {
        /// <summary>
        /// BIT_EXTRACT
        /// </summary>
        public static bool IS_IOP_REG(uint x, uint y)
        {
            // Tests bit y of x. y is cast to int for the shift, and C# uses only its low five
            // bits, so y = 33 tests bit 1.
            return (((x >> (int)y) & 1) == 1);
        }

        /// <summary>
        /// IS_IOP_EAX
        /// </summary>
        public static bool IS_IOP_EAX(uint x)
        {
            return ((x & 1) == 1);
        }

        /// <summary>
        /// IS_IOP_ECX
        /// </summary>
        public static bool IS_IOP_ECX(uint x)
        {
            return (((x >> 1) & 1) == 1);
        }

        /// <summary>
        /// IS_IOP_EDX
        /// </summary>
        public static bool IS_IOP_EDX(uint x)
        {
            return (((x >> 2) & 1) == 1);
        }

        /// <summary>
        /// IS_IOP_EBX
        /// </summary>
        public static bool IS_IOP_EBX(uint x)
        {
            return (((x >> 3) & 1) == 1);
        }

        /// <summary>
        /// IS_IOP_EBP
        /// </summary>
        public static bool IS_IOP_EBP(uint x)
        {
            // Bit 4 has no test here; the register tests cover bits 0 to 3 and 5 to 7.
            return (((x >> 5) & 1) == 1);
        }
        
        /// <summary>
        /// IS_IOP_ESI
        /// </summary>
        public static bool IS_IOP_ESI(uint x)
        {
            return (((x >> 6) & 1) == 1);
        }

        /// <summary>
        /// IS_IOP_EDI
        /// </summary>
        public static bool IS_IOP_EDI(uint x)
        {
            return (((x >> 7) & 1) == 1);
        }

        /// <summary>
        /// MASK_PREFIX_G1
        /// </summary>
        public static uint MASK_PREFIX_G1(uint x)
        {	
            // The parsed string is the mask 0xFF000000, parsed again on each call. The top byte is
            // shifted down, so 0x12345678 gives 0x12; G2 gives 0x34 and G3 gives 0x56.
            return ((x & uint.Parse("FF000000", System.Globalization.NumberStyles.HexNumber)) >> 24);
        }

        /// <summary>
        /// MASK_PREFIX_G2
        /// </summary>
        public static uint MASK_PREFIX_G2(uint x)
        {	
            return ((x & 0x00ff0000) >> 16);
        }

        /// <summary>
        /// MASK_PREFIX_G3
        /// </summary>
        public static uint MASK_PREFIX_G3(uint x)
        {	
            return ((x & 0x0000ff00) >> 8);
        }

        /// <summary>
        /// MASK_PREFIX_OPERAND
        /// </summary>
        public static uint MASK_PREFIX_OPERAND(uint x)
        {
            // Takes only bits 8 to 11 of the byte that G3 covers: 0x12345678 gives 0x6, while
            // MASK_PREFIX_ADDR takes bits 12 to 15 and gives 0x5.
            return ((x & 0x00000f00) >> 8);
        }

        /// <summary>
        /// MASK_PREFIX_ADDR
        /// </summary>
        public static uint MASK_PREFIX_ADDR(uint x)
        {
            return ((x & 0x0000f000) >> 12);
        }

        /// <summary>
        /// MASK_EXT
        /// </summary>
        public static uint MASK_EXT(uint x)
        {
            return (x & 0x000000ff);
        }

        /// <summary>
        /// MASK_TYPE_FLAGS
        /// </summary>
        public static uint MASK_TYPE_FLAGS(uint x)
        {
            // Keeps the top byte in place without shifting; together with MASK_TYPE_VALUE it
            // splits x into two disjoint parts that OR back to x.
            return (x & uint.Parse("FF000000", System.Globalization.NumberStyles.HexNumber));
        }

        /// <summary>
        /// MASK_TYPE_VALUE
        /// </summary>
        public static uint MASK_TYPE_VALUE(uint x)
        {
            return (x & 0x00ffffff);
        }

        /// <summary>
        /// MASK_AM
        /// </summary>
        public static uint MASK_AM(uint x) 
        {
            // Keeps bits 16 to 23 unshifted; MASK_OT below keeps the same top byte as
            // MASK_TYPE_FLAGS.
            return (x & 0x00FF0000);
        }
        
        /// <summary>
        /// MASK_OT
        /// </summary>
        public static uint MASK_OT(uint x)
        {
            return (x & uint.Parse("FF000000", System.Globalization.NumberStyles.HexNumber));
        }

        /// <summary>
        /// MASK_PERMS
        /// </summary>
        public static uint MASK_PERMS(uint x)
        {
            return (x & 0xf000);
        }

        /// <summary>
        /// MASK_FLAGS
        /// </summary>
        public static uint MASK_FLAGS(uint x)
        {
            return (x & 0x00000f00);
        }

        /// <summary>
        /// MASK_REG
        /// </summary>
        public static uint MASK_REG(uint x)
        {
            return (x & 0x0000000f);
        }
        
        /// <summary>
        /// MASK_MODRM_MOD
        /// </summary>
        public static uint MASK_MODRM_MOD(uint x)
        {
            // ModRM splits into mod (bits 6-7), reg (bits 3-5) and rm (bits 0-2), so 0xD8 gives 3,
            // 3 and 0.
            return ((x & 0xc0) >> 6);
        }

        /// <summary>
        /// MASK_MODRM_REG
        /// </summary>
        public static uint MASK_MODRM_REG(uint x)
        {
            return ((x & 0x38) >> 3);
        }

        /// <summary>
        /// MASK_MODRM_RM
        /// </summary>
        public static uint MASK_MODRM_RM(uint x)
        {
            return (x & 0x07);
        }

        /// <summary>
        /// MASK_SIB_SCALE
        /// </summary>
        public static uint MASK_SIB_SCALE(uint x)
        {
            // A SIB byte has the same 2-3-3 layout, so scale, index and base reuse the ModRM
            // extractors.
            return MASK_MODRM_MOD(x);
        }

        /// <summary>
        /// MASK_SIB_INDEX
        /// </summary>
        public static uint MASK_SIB_INDEX(uint x)
        {
            return MASK_MODRM_REG(x);
        }

        /// <summary>
        /// MASK_SIB_BASE
        /// </summary>
        public static uint MASK_SIB_BASE(uint x)
        {
            return MASK_MODRM_RM(x);
        }

        /// <summary>
        /// FETCH8
        /// </summary>
        public static byte FETCH8(byte[] dat, uint idx) 
        {	
            // An idx past the end throws IndexOutOfRangeException.
            return dat[idx];
        }

        /// <summary>
        /// FETCH16
        /// </summary>
        public static ushort FETCH16(byte[] dat, uint idx)
        {
            // BitConverter reads in the host's byte order and throws if fewer than two bytes
            // remain from idx. x86 data is little-endian, so the result is correct on
            // little-endian hosts.
            return BitConverter.ToUInt16(dat, (int)idx);
        }

        /// <summary>
        /// FETCH32
        /// </summary>
        public static uint FETCH32(byte[] dat, uint idx)
        {
            return BitConverter.ToUInt32(dat, (int)idx);
        }
    }
}
