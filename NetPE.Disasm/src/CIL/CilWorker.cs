/*
 * Creates CIL instructions bound to one collection, with one public overload per operand kind.
 * Each typed overload boxes its value and wraps it in an Operand, so the overload that is chosen
 * fixes the operand's runtime type. Instructions are only created here; nothing in this class adds
 * them to the collection.
 */
using NetPE.Core.Metadata;

namespace NetPE.Disasm.CIL
{
    /// <summary>
    /// Builds instructions for one collection, with the operand types that Assembler writes. The
    /// caller adds them to the collection in order.
    /// </summary>
    public class CilWorker
    {
        private InstructionCollection coll;

        public CilWorker(InstructionCollection coll)
        {
            this.coll = coll;
        }

        /// <summary>
        /// Shared by every typed overload; because it is private, outside callers cannot pass an
        /// untyped object.
        /// </summary>
        private Instruction Create(OpCode opcode, object operand)
        {
            Instruction inst = new Instruction(coll, opcode);
            inst.Operand = new Operand(operand);
            return inst;
        }

        /// <summary>
        /// No Operand is set here; this overload is for opcodes that take none.
        /// </summary>
        public Instruction Create(OpCode opcode)
        {
            return new Instruction(coll, opcode);
        }

        /// <summary>
        /// Under C# overload rules, an int constant such as 5 binds here, because byte is the
        /// narrowest type it converts to. A wider operand needs a cast or a suffix such as 5u.
        /// </summary>
        public Instruction Create(OpCode opcode, byte value)
        {
            return Create(opcode, (object)value);
        }

        public Instruction Create(OpCode opcode, ushort value)
        {
            return Create(opcode, (object)value);
        }

        public Instruction Create(OpCode opcode, uint value)
        {
            return Create(opcode, (object)value);
        }

        public Instruction Create(OpCode opcode, ulong value)
        {
            return Create(opcode, (object)value);
        }

        public Instruction Create(OpCode opcode, float value)
        {
            return Create(opcode, (object)value);
        }

        public Instruction Create(OpCode opcode, double value)
        {
            return Create(opcode, (object)value);
        }

        public Instruction Create(OpCode opcode, MetadataToken token)
        {
            return Create(opcode, (object)token);
        }

        public Instruction Create(OpCode opcode, Instruction target)
        {
            return Create(opcode, (object)target);
        }

        public Instruction Create(OpCode opcode, Instruction[] targets)
        {
            return Create(opcode, (object)targets);
        }
    }
}
