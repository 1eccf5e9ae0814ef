/*
 * Classifies one space-separated assembler line as directive, label, remark, instruction or
 * undefined, keeps its first token as the name and the rest as operands, and for instructions
 * reads a size and a type letter from the mnemonic's tail.
 */
using System;
using System.Linq;

namespace llcasm
{
    public class iline
    {
        public static string[] directives = {"code", "lit", "data", "bss", "align", "byte", "skip","address","export","import","proc","endproc","file","line","pop"};
        public string line;
        public LineType ltype;
        public string name;
        public char type;
        public int size;
        public int OperandCount;
        public string[] oper;
        public iline(string s)
        {
            line = s;
            string[] b = line.Split(' ');
            if (directives.Contains(b[0]))
            {
                ltype = LineType.Directive;
                name = b[0];
            }
            else if(b[0].StartsWith("LABEL"))
            {
                ltype = LineType.Label;
                name = b[0];
            }
            else if (b[0].StartsWith(";"))
                ltype = LineType.remark;
            else if (s!=string.Empty)
            {
                name = b[0];
                ltype = LineType.Instruction;
                // A trailing '0' fails this test, leaving size 0 and type '\0'; "ADDI4" gives size
                // 4 and type 'I'.
                if (name[name.Length - 1] > '0' && name[name.Length - 1] <= '9')
                {
                    size = (name[name.Length - 1] - '0');
                    type = name[name.Length-2];
                }
            }
            else
                ltype = LineType.undefined;
            // An empty line splits into one empty token, so it has zero operands; a remark's words
            // still land in oper.
            OperandCount = b.Length-1;
            oper=new string[OperandCount];
            for (int i = 1; i < b.Length; i++)
                oper[i - 1] = b[i];

        }
    }
}
