using System.Collections.ObjectModel;

namespace NetPE.Disasm.x86
{
    public class InstructionCollection : Collection<Instruction>
    {
        /// <summary>
        /// Sums the lengths of the instructions before inst. If inst is not in the collection,
        /// the result is the length of the whole code.
        /// </summary>
        public uint ComputeOffset(Instruction inst)
        {
            uint offset = 0;
            foreach (Instruction i in this)
            {
                if (i == inst)
                    break;
                offset += i.Length;
            }
            return offset;
        }
    }
}
