/*
 * Translates a list of LCC-style stack-machine instructions into text assembly for a register
 * machine whose stack is addressed through SP and A5–A7. A caller fills text, calls prepare_ilist
 * to turn each line into an iline, then calls parse, which writes a startup stub and (when inclib
 * is 1) a block of runtime routines, then sends each line to do_directive, do_label or
 * do_instruction by its line type. Every virtual operand lives on the machine stack: each emitted
 * sequence pops its inputs into A1–A3 and pushes its result. Per-procedure and per-call state
 * (current_proc, arg_displacement, arg_count, proc_name) is kept in fields, so the lines must be
 * processed in source order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace llcasm
{
    /// <summary>
    /// Holds the translation state for one output file; writer only exists after parse has started.
    /// </summary>
    public class LccAssembler
    {
        List<string> op_names = new List<string>();
        /// <summary>
        /// Created by parse and closed at its end; the do_ methods and inc_lib write through it and
        /// need it open.
        /// </summary>
        public StreamWriter writer;
        /// <summary>
        /// Byte offset below A7 where the next outgoing argument is stored; grows by 4 per ARG and
        /// is reset by proc and after each call.
        /// </summary>
        public int arg_displacement = 0;
        /// <summary>
        /// Number of ARG instructions seen since the last call; parse's calls store it in _argnum
        /// so _argcnt can report it to the callee.
        /// </summary>
        public int arg_count = 0;
        public int return_val = 0;
        /// <summary>
        /// Name from the latest proc directive; endproc and RET use it to build the shared
        /// _name_end label.
        /// </summary>
        string current_proc = string.Empty;
        string calling_proc = string.Empty;
        public string[] text;
        /// <summary>
        /// Filled by prepare_ilist; prepare_ilist never clears it, so a second call appends the
        /// same lines again.
        /// </summary>
        public List<iline> ilines = new List<iline>();
        /// <summary>
        /// Position of the line being translated in parse's loop.
        /// </summary>
        public int index;
        /// <summary>
        /// Name from the most recent ADDRGP4; the CALL cases compare it against argcnt and argbase.
        /// For a call through a pointer it still holds whatever global was addressed last.
        /// </summary>
        string proc_name;
        /// <summary>
        /// Static, so the setting is shared by all instances; 1 makes parse emit the runtime block
        /// from inc_lib.
        /// </summary>
        public static int inclib = 1;

        // This is for preparing the virtual instruction list
        // from the text representation of it. In case of hstools
        // we already have the virtual instructions in a list.
        public int prepare_ilist()
        {
            iline il;

            // text must be set before this runs; each line is trimmed before iline sees it, so
            // leading or trailing spaces do not affect its classification.
            foreach (string l in text)
            {
                il = new iline(l.Trim());
                ilines.Add(il);
            }

            return 0;
        }

        // Returns the rightmost characters of a value, or eight zeros if it is empty
        public static string Right(string value, int length)
        {
            // A longer value keeps only its tail, e.g. Right("ffffffffffffffff", 8) gives
            // "ffffffff"; a shorter value is returned unchanged, not padded.
            if (String.IsNullOrEmpty(value))
                return "00000000";
            else
                return value.Length <= length ? value : value.Substring(value.Length - length);
        }

        // Handles directives
        int do_directive(iline il)
        {
            int i;
            long l;
            string s;

            // Unknown directives are reported on the console and skipped, and the method returns 0
            // in every case, so translation never stops on a directive.
            switch (il.name)
            {
                // Operand 0 is the procedure name, and operands 1 and 2 are two sizes that are
                // summed for the frame.
                case "proc":
                    arg_displacement = 0;
                    return_val = 0;
                    arg_count = 0;
                    current_proc = il.oper[0];
                    writer.WriteLine("\n_" + il.oper[0] + ":");
                    // The caller's A5, A6 and A7 are saved so endproc can restore them in reverse
                    // order.
                    writer.WriteLine(" PUSH A5");
                    writer.WriteLine(" PUSH A6");
                    writer.WriteLine(" PUSH A7");
                    // A5 takes the caller's A7, which is where the caller's ARG cases stored
                    // arguments, so ADDRFP4 can reach argument n at A5 minus n.
                    writer.WriteLine(" MOV.D A5,A7");
                    // A7 becomes the new frame base and A6 the base for locals; ADDRLP4 addresses
                    // locals downward from A6.
                    writer.WriteLine(" MOV A7,SP");
                    writer.WriteLine(" MOV.D A6,A7");
                    if (il.oper[2] != "0")
                        writer.WriteLine(" SUB.D A6," + il.oper[2]);
                    // The stack pointer drops by both sizes; e.g. operands 8 and 4 emit "SUB.D
                    // A6,4" and "SUB.D SP,12".
                    writer.WriteLine(" SUB.D SP," + ((Convert.ToInt32(il.oper[1]) + (Convert.ToInt32(il.oper[2])))).ToString());

                    break;
                case "endproc":
                    // RET instructions jump here, leaving the return value on top of the stack.
                    writer.WriteLine("_" + current_proc + "_end:");
                    // The top word, the return value, is held in A4 while SP is reset to the frame
                    // base and the saved registers are popped.
                    writer.WriteLine(" POP A4");
                    writer.WriteLine(" MOV SP,A7");
                    writer.WriteLine(" POP A7");
                    writer.WriteLine(" POP A6");
                    writer.WriteLine(" POP A5");
                    // A1 receives the return address; the result is pushed in its place and
                    // control jumps back, so the caller finds the result on top of the stack.
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" PUSH A4");
                    writer.WriteLine(" JMP A1");
                    break;
                case "byte":
                    // Operand 0 is the size in bytes and operand 1 the value.
                    // Convert.ToString(long, 16) writes negatives as 16 two's-complement digits,
                    // and Right keeps the low 8: -1 becomes "ffffffff" and 255 becomes "000000ff".
                    l = Convert.ToInt64(il.oper[1]);
                    s = Convert.ToString(l, 16);
                    if (l >= 0)
                        s = s.PadLeft(8, '0');
                    else
                        s = s.PadLeft(8, 'F');

                    // Only the 4-byte form uses the hex text; 2- and 1-byte values are written in
                    // their original decimal form.
                    if (il.oper[0] == "4")
                        writer.WriteLine(" DD $" + Right(s, 8));

                    if (il.oper[0] == "2")
                        writer.WriteLine(" DW " + il.oper[1]);

                    if (il.oper[0] == "1")
                        writer.WriteLine(" DB " + il.oper[1]);

                    break;
                case "skip":
                    // The parity of the count picks the reserve directive: e.g. 6 emits "DSW 6"
                    // and 5 emits "DS 5".
                    i = Convert.ToInt32(il.oper[0]);
                    if (i % 2 == 0)
                        writer.WriteLine(" DSW " + il.oper[0]);
                    else
                        writer.WriteLine(" DS " + il.oper[0]);
                    break;
                case "align":
                    break;
                case "pop":
                    // Discards one 4-byte stack word.
                    writer.WriteLine(" ADD.D SP,4");
                    break;
                case "address":
                    writer.WriteLine("DRA _" + il.oper[0]);
                    Console.WriteLine(" shit ");
                    break;
                case "export":
                // These directives produce no output.
                case "import":
                case "line":
                case "file":
                    break;
                case "code":
                case "data":
                case "bss":
                case "lit":
                    // Segment changes only become assembler comments; data and code are written
                    // into one stream.
                    writer.WriteLine("; " + il.name + " Segment");
                    break;

                default:
                    Console.WriteLine(" Not implemented directive: " + il.name);
                    break;
            }

            return 0;
        }

        // Handles labels
        // We are not checking for labels in the data segment.
        int do_label(iline il)
        {
            // Every label gets a leading underscore, matching the "_" prefix the jump and GADR
            // operands use.
            writer.WriteLine("_" + il.oper[0] + ":");
            return 0;
        }

        // Handles instructions
        int do_instruction(iline il)
        {
            int j, n;
            long l;
            string s;

            // We can safeley assume that each virtual instruction has
            // a MAGNET counterpart.

            switch (il.name)
            {
                // Stack order for binary operations: the right operand is on top and is popped
                // first into A1, then the left into A2.
                case "ADDI4":
                case "ADDU4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" ADD.D A1,A2");
                    writer.WriteLine(" PUSH A1");
                    break;

                case "ADDP4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" ADD.D A1,A2");
                    writer.WriteLine(" PUSH A1");
                    break;

                // Float arithmetic is delegated to an INT 5 service chosen by A0, with the
                // operands in A1 and A3 and the result returned in A1.
                case "ADDF4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A3");
                    writer.WriteLine(" MOVI A0,11");
                    writer.WriteLine(" INT 5");
                    writer.WriteLine(" PUSH A1");
                    break;

                case "SUBI4":
                case "SUBU4":
                case "SUBP4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    // The result is left minus right: e.g. 10, 3 pushed in that order gives A1=3,
                    // A2=10 and pushes 7.
                    writer.WriteLine(" SUB.D A2,A1");
                    writer.WriteLine(" PUSH A2");
                    break;

                case "SUBF4":
                    // Subtraction reuses the addition service (A0=11) after flipping the sign bit
                    // of the right operand, i.e. a - b is computed as a + (-b).
                    writer.WriteLine(" POP A3");
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" XOR.D A3,$80000000");
                    writer.WriteLine(" MOVI A0,11");
                    writer.WriteLine(" INT 5");
                    writer.WriteLine(" PUSH A1");
                    break;

                case "MULI4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" MUL.D A1,A2");
                    writer.WriteLine(" PUSH A1");
                    break;

                case "MULU4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" MULU.D A1,A2");
                    writer.WriteLine(" PUSH A1");
                    break;

                case "MULF4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A3");
                    writer.WriteLine(" MOVI A0,9");
                    writer.WriteLine(" INT 5");
                    writer.WriteLine(" PUSH A1");
                    break;

                // Signed division and modulo emit the same service call; DIVI4 pushes A1 and MODI4
                // pushes A0, so the service returns both values at once.
                case "DIVI4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" MOVI A0,9");
                    writer.WriteLine(" INT 4");
                    writer.WriteLine(" PUSH A1");
                    break;

                // Unsigned division and modulo likewise share one INT 5 service and differ only in
                // which register they push.
                case "DIVU4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" MOVI A0,6");
                    writer.WriteLine(" INT 5");
                    writer.WriteLine(" PUSH A1");
                    break;

                // As in SUBF4, the right operand goes to A3 and the left to A1, which matters for
                // this non-commutative operation.
                case "DIVF4":
                    writer.WriteLine(" POP A3");
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" MOVI A0,10");
                    writer.WriteLine(" INT 5");
                    writer.WriteLine(" PUSH A1");
                    break;

                case "MODI4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" MOVI A0,9");
                    writer.WriteLine(" INT 4");
                    writer.WriteLine(" PUSH A0");
                    break;

                case "MODU4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" MOVI A0,6");
                    writer.WriteLine(" INT 5");
                    writer.WriteLine(" PUSH A0");
                    break;

                // A1 holds the shift count and A2 the value; signed right shift uses SRA and
                // unsigned uses SRL, while both left shifts emit the same kind of shift.
                case "RSHI4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" SRA.D A2,A1");
                    writer.WriteLine(" PUSH A2");
                    break;

                case "LSHI4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" SLA.D A2,A1");
                    writer.WriteLine(" PUSH A2");
                    break;

                case "RSHU4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" SRL.D A2,A1");
                    writer.WriteLine(" PUSH A2");
                    break;

                case "LSHU4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" SLL.D A2,A1");
                    writer.WriteLine(" PUSH A2");
                    break;

                case "BANDI4":
                case "BANDU4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" AND.D A2,A1");
                    writer.WriteLine(" PUSH A2");
                    break;

                case "BORI4":
                case "BORU4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" OR.D A2,A1");
                    writer.WriteLine(" PUSH A2");
                    break;

                case "BXORI4":
                case "BXORU4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" XOR.D A2,A1");
                    writer.WriteLine(" PUSH A2");
                    break;

                case "BNOTI4":
                // BNOTI4 and BCOMI4 both emit the same bitwise NOT.
                case "BCOMI4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" NOT.D A1");
                    writer.WriteLine(" PUSH A1");
                    break;

                case "NEGI4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" NEG.D A1");
                    writer.WriteLine(" PUSH A1");
                    break;

                case "NEGF4":
                    // Float negation only toggles bit 31, so no service call is needed.
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" XOR.D A1,$80000000");
                    writer.WriteLine(" PUSH A1");
                    break;

                // Operand 0 is the source size: 1 emits SEX.B and 2 emits SEX; any other size
                // leaves the value as it was popped.
                case "CVII4":
                    writer.WriteLine(" POP A1");
                    if (il.oper[0] == "1")
                        writer.WriteLine(" SEX.B A1");
                    else if (il.oper[0] == "2")
                        writer.WriteLine(" SEX A1");
                    writer.WriteLine(" PUSH A1");
                    break;

                case "CVUU1":
                case "CVII1":
                    // Only a source size of 4 emits code; for other sizes nothing is emitted and
                    // the stack word is left untouched.
                    if (il.oper[0] == "4")
                    {
                        writer.WriteLine(" POP A1");
                        writer.WriteLine(" CMOV.B A2,A1");
                        writer.WriteLine(" PUSH A2");
                    }

                    break;

                case "CVFI4":
                    // The float is moved into A3 and a subroutine is called; nothing is pushed
                    // here, so the result comes from the routine.
                    writer.WriteLine(" POP A3");
                    writer.WriteLine(" JRSR __ftoi");
                    break;

                case "CVIF4":
                    writer.WriteLine(" POP A4");
                    writer.WriteLine(" JRSR __itof");
                    break;

                // No need to handle any of these
                case "CVPU4":
                case "CVUP4":
                case "CVUI4":
                case "CVIU4":
                case "CVUU4":
                    break;

                // The right operand is compared with the left, and the branch goes to the label in
                // operand 0 with a "_" prefix; nothing is pushed because lcc comparisons are
                // conditional jumps.
                case "EQI4":
                case "GEI4":
                case "GTI4":
                case "LEI4":
                case "LTI4":
                case "NEI4":
                // Unsigned equality and inequality share the signed path, since equality does not
                // depend on signedness.
                case "EQU4":
                case "NEU4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" CMP.D A2,A1");
                    switch (il.name.Substring(0, 2))
                    {
                        case "EQ":
                            writer.WriteLine(" JRZ _" + il.oper[0]);
                            break;
                        case "GE":
                            writer.WriteLine(" JRGE _" + il.oper[0]);
                            break;
                        case "GT":
                            writer.WriteLine(" JRG _" + il.oper[0]);
                            break;
                        case "LE":
                            writer.WriteLine(" JRLE _" + il.oper[0]);
                            break;
                        case "LT":
                            writer.WriteLine(" JRL _" + il.oper[0]);
                            break;
                        case "NE":
                            writer.WriteLine(" JRNZ _" + il.oper[0]);
                            break;
                    }

                    break;

                // Unsigned orderings use the above, below and carry branches instead of the signed
                // greater and less branches.
                case "GEU4":
                case "GTU4":
                case "LEU4":
                case "LTU4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" CMP.D A2,A1");
                    switch (il.name.Substring(0, 2))
                    {
                        case "GE":
                            writer.WriteLine(" JRAE _" + il.oper[0]);
                            break;
                        case "GT":
                            writer.WriteLine(" JRA _" + il.oper[0]);
                            break;
                        case "LE":
                            writer.WriteLine(" JRBE _" + il.oper[0]);
                            break;
                        case "LT":
                            writer.WriteLine(" JRC _" + il.oper[0]);
                            break;
                    }

                    break;

                case "EQF4":
                case "GEF4":
                case "GTF4":
                case "LEF4":
                case "LTF4":
                case "NEF4":
                    // Service 12 compares left (A1) with right (A3) and returns a value in A0;
                    // comparing A0 against 0 lets the same signed branches as the integer cases
                    // choose the outcome.
                    writer.WriteLine(" POP A3");
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" MOVI A0,12");
                    writer.WriteLine(" INT 5");
                    writer.WriteLine(" CMPI A0,0");
                    switch (il.name.Substring(0, 2))
                    {
                        case "EQ":
                            writer.WriteLine(" JRZ _" + il.oper[0]);
                            break;
                        case "GE":
                            writer.WriteLine(" JRGE _" + il.oper[0]);
                            break;
                        case "GT":
                            writer.WriteLine(" JRG _" + il.oper[0]);
                            break;
                        case "LE":
                            writer.WriteLine(" JRLE _" + il.oper[0]);
                            break;
                        case "LT":
                            writer.WriteLine(" JRL _" + il.oper[0]);
                            break;
                        case "NE":
                            writer.WriteLine(" JRNZ _" + il.oper[0]);
                            break;
                    }

                    break;

                case "JUMPV":
                    // The target address was pushed by an earlier instruction and is taken from
                    // the stack.
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" JMP A1");
                    break;

                case "ARGP4":
                case "ARGI4":
                case "ARGU4":
                case "ARGF4":
                    // Arguments are stored at descending offsets from A7: three ARGs go to (A7),
                    // -4(A7) and -8(A7), leaving arg_displacement at 12 and arg_count at 3. The
                    // callee's prologue copies A7 into A5, so ADDRFP4 0, 4 and 8 read them back.
                    writer.WriteLine(" POP A1");
                    if (arg_displacement != 0)
                        writer.WriteLine(" MOV.D -" + arg_displacement.ToString() + "(A7),A1");
                    else
                        writer.WriteLine(" MOV.D (A7),A1");

                    arg_displacement += 4;
                    arg_count++;
                    break;

                // After the pops, A1 holds the value and A2 the target address; the address was
                // pushed first.
                case "ASGNI1":
                case "ASGNU1":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" MOV.B (A2),A1");
                    break;

                case "ASGNI4":
                case "ASGNU4":
                case "ASGNP4":
                case "ASGNF4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" MOV.D (A2),A1");
                    break;

                // INDIRB leaves the source address on the stack, so the top word is the source
                // (A2) and the one below it the destination (A1).
                case "ASGNB":
                    //  we are not actually checking if the value is a multuple of 4
                    //  In most cases it will not be. So just to be correct we use all
                    //  the following mess
                    writer.WriteLine(" POP A2");
                    writer.WriteLine(" POP A1");
                    // Operand 0 is the byte count; whole 4-byte words are copied first through A0,
                    // e.g. 10 bytes copy words at offsets 0 and 4.
                    j = Convert.ToInt32(il.oper[0]);
                    n = 0;
                    while (n < (j / 4))
                    {
                        writer.WriteLine(" MOV.D A0," + (n * 4).ToString() + "(A2)");
                        writer.WriteLine(" MOV.D " + (n * 4).ToString() + "(A1),A0");
                        n += 1;
                    }

                    // The remaining count mod 4 bytes are copied one at a time; for 10 bytes these
                    // are offsets 8 and 9.
                    for (int h = (j / 4) * 4; h < j; h += 1)
                    {
                        writer.WriteLine(" MOV.B A0," + h.ToString() + "(A2)");
                        writer.WriteLine(" MOV.B " + h.ToString() + "(A1),A0");
                    }

                    break;

                case "ADDRLP4":
                    // A local's address is A6 minus the offset; offset "0" pushes A6 itself.
                    writer.WriteLine(" MOV.D A1,A6");
                    if (il.oper[0] != "0")
                    {
                        try
                        {
                            // Offsets from 1 to 15 use the short SUBI form and others use SUB.D:
                            // e.g. "8" gives "SUBI A1,8" and "20" gives "SUB.D A1,20".
                            if ((Convert.ToInt32(il.oper[0]) < 16) && (Convert.ToInt32(il.oper[0]) > 0))
                                writer.WriteLine(" SUBI A1," + il.oper[0]);
                            else
                                writer.WriteLine(" SUB.D A1," + il.oper[0]);
                        }
                        catch
                        {
                            // An operand that Convert.ToInt32 cannot parse ends up here and is
                            // written unchanged with the long form.
                            writer.WriteLine(" SUB.D A1," + il.oper[0]);
                        };
                    }

                    writer.WriteLine(" PUSH A1");
                    break;

                case "ADDRGP4":
                    // The name is recorded so a following CALL can tell whether argcnt or argbase
                    // is being called.
                    proc_name = il.oper[0];
                    writer.WriteLine(" GADR A1,_" + il.oper[0]);
                    writer.WriteLine(" PUSH A1");
                    break;

                // 1- and 2-byte loads go through CMOV into A2, while 4-byte loads push the memory
                // word directly.
                case "INDIRI1":
                case "INDIRU1":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" CMOV.B A2,(A1)");
                    writer.WriteLine(" PUSH A2");
                    break;

                case "INDIRU2":
                case "INDIRI2":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" CMOV A2,(A1)");
                    writer.WriteLine(" PUSH A2");
                    break;

                case "INDIRI4":
                case "INDIRP4":
                case "INDIRU4":
                case "INDIRF4":
                    writer.WriteLine(" POP A1");
                    writer.WriteLine(" PUSH (A1)");
                    break;

                // Emits nothing, so the address stays on the stack for ASGNB to use as its source.
                case "INDIRB":
                    break;

                case "ADDRFP4":
                    // Arguments are addressed from A5, the caller's A7. Unlike ADDRLP4, there is
                    // no try/catch here, so a non-numeric offset makes Convert.ToInt32 throw.
                    writer.WriteLine(" MOV.D A1,A5");
                    if (il.oper[0] != "0")
                        if ((Convert.ToInt32(il.oper[0]) < 16) && (Convert.ToInt32(il.oper[0]) > 0))
                            writer.WriteLine(" SUBI A1," + il.oper[0]);
                        else
                            writer.WriteLine(" SUB.D A1," + il.oper[0]);
                    writer.WriteLine(" PUSH A1");
                    break;

                case "CNSTI1":
                    // Byte constants are pushed with the operand text as written.
                    writer.WriteLine(" PUSH " + il.oper[0]);
                    break;

                case "CNSTI4":
                case "CNSTF4":
                case "CNSTP4":
                case "CNSTU4":
                    // All 4-byte constants, floats included, must arrive as integer text (their
                    // bit pattern for floats) and are formatted as 8 hex digits the same way as
                    // the byte directive.
                    l = Convert.ToInt64(il.oper[0]);
                    s = Convert.ToString(l, 16);
                    if (l >= 0)
                        s = s.PadLeft(8, '0');
                    else
                        s = s.PadLeft(8, 'F');

                    writer.WriteLine(" PUSH $" + Right(s, 8));
                    break;

                case "CALLI4":
                case "CALLF4":
                case "CALLP4":
                    // The call target comes from the stack, usually pushed by ADDRGP4.
                    writer.WriteLine(" POP A1");
                    // Before the call, the argument count and the A7 base holding the arguments
                    // are saved for _argcnt and _argbase. These stores are skipped when calling
                    // those two routines, so they report the values of the call that entered the
                    // current procedure, not 0 from their own call.
                    if (proc_name != "argcnt" && proc_name != "argbase")
                        writer.WriteLine(" MOVR.D (_argnum)," + arg_count.ToString());
                    if (proc_name != "argcnt" && proc_name != "argbase")
                        writer.WriteLine(" MOVR.D (_argbs),A7");
                    writer.WriteLine(" JSR A1");
                    // Counters restart so the next call's arguments begin at (A7) again.
                    arg_displacement = 0;
                    arg_count = 0;
                    break;

                case "CALLV":
                    writer.WriteLine(" POP A1");
                    if (proc_name != "argcnt" && proc_name != "argbase")
                        writer.WriteLine(" MOVR.D (_argnum)," + arg_count.ToString());
                    if (proc_name != "argcnt" && proc_name != "argbase")
                        writer.WriteLine(" MOVR.D (_argbs),A7");
                    writer.WriteLine(" JSR A1");
                    arg_displacement = 0;
                    arg_count = 0;
                    break;

                case "RETI4":
                case "RETP4":
                case "RETF4":
                    // The return value is already on top of the stack; the jump goes to the shared
                    // epilogue, which pops it and pushes it again after restoring the frame.
                    return_val = il.size;
                    writer.WriteLine(" JR _" + current_proc + "_end");
                    break;

                default:
                    // Unknown instructions are reported and skipped; as with directives, the
                    // method returns 0 in every case.
                    Console.WriteLine("NOT IMPLEMENTED: " + il.name);
                    break;
            }

            return 0;
        }

        // The main function
        public int parse(string fname)
        {
            // Registering this provider makes code page 1253 available through
            // Encoding.GetEncoding on runtimes that ship without it.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The output goes to the current directory: "dir/prog.lcc" becomes "progo.asm",
            // dropping the directory and appending "o.asm".
            writer = new StreamWriter(Path.GetFileNameWithoutExtension(fname) + "o.asm", false, Encoding.GetEncoding(1253));
            // The startup stub stores A7 in _cmdlbuf, calls __main, pops the word it returns and
            // ends with RET.
            writer.WriteLine("ORG 0");
            writer.WriteLine("_XY EQU $4868");
            writer.WriteLine("FMEMORG EQU $4864");
            writer.WriteLine(" MOVR.D (_cmdlbuf),A7");
            writer.WriteLine(" JRSR __main");
            writer.WriteLine(" POP A0");
            writer.WriteLine(" RET\n");

            // Library routines are emitted before any translated procedure, so they sit between
            // the stub and the user code.
            if (inclib == 1)
                inc_lib();
            index = 0;
            iline il;

            // The do-while reads ilines[0] before testing Count, so at least one line must have
            // been prepared.
            do
            {
                il = ilines[index];
                // Lines with an empty name are skipped; a line of one type goes only to its own
                // handler.
                if (il.name != "")
                {
                    if (il.ltype == LineType.Directive)
                        do_directive(il);

                    if (il.ltype == LineType.Label)
                        do_label(il);

                    if (il.ltype == LineType.Instruction)
                        do_instruction(il);
                }

                index += 1;
            }
            while (index < ilines.Count);

            // A final label with a RET ends the output, and closing the writer flushes the file.
            writer.WriteLine("__END: RET");
            writer.Close();
            return 0;
        }

        /// <summary>
        /// Emits the runtime routines as fixed text. Most follow one calling pattern: arguments are
        /// read from (A7), -4(A7) and -8(A7), the slots the caller's ARG cases filled, then the
        /// return address is popped, the result is pushed in its place, and control jumps back.
        /// </summary>
        void inc_lib()
        {
            // Shared words written by the CALL cases just before each JSR.
            writer.WriteLine("_argnum DD 0");
            writer.WriteLine("_argbs DD 0");
            // Two labels name the same routine, which returns the saved argument count.
            writer.WriteLine("_ccargc:");
            writer.WriteLine("_argcnt:");
            writer.WriteLine(" MOVR.D A1,(_argnum)");
            // A0 takes the return address, then the result and the return address are pushed so
            // RET returns with the result left on top.
            writer.WriteLine(" POP A0");
            writer.WriteLine(" PUSH A1");
            writer.WriteLine(" PUSH A0");
            writer.WriteLine(" RET\n");

            writer.WriteLine("_argbase:");
            writer.WriteLine(" MOVR.D A1,(_argbs)");
            writer.WriteLine(" POP A0");
            writer.WriteLine(" PUSH A1");
            writer.WriteLine(" PUSH A0");
            writer.WriteLine(" RET\n");

            // Writes the character in the first argument slot at a cursor position kept at _XY,
            // using A7 as a scratch register holding limits. The caller's A5–A7 are saved and
            // restored, as in a compiled prologue.
            writer.WriteLine("_putchar:");
            writer.WriteLine(" PUSH A5");
            writer.WriteLine(" PUSH A6");
            writer.WriteLine(" PUSH A7");
            writer.WriteLine(" MOV.D A1,(A7)");
            writer.WriteLine(" MOV.D A7,$3519501E");
            writer.WriteLine(" IN A5,24");
            writer.WriteLine(" OR.B A5,A5");
            writer.WriteLine(" JRZ 2");
            writer.WriteLine(" SWAP.D A7");
            // A3 and A2 are loaded from the two bytes at _XY, and those bytes are stored back
            // before output.
            writer.WriteLine(" MOV.D A4,_XY");
            writer.WriteLine(" MOV.B A3,(A4)");
            writer.WriteLine(" MOV.B A2,1(A4)");
            writer.WriteLine(" SWAP A7");
            writer.WriteLine(" CMP.B A3,A7");
            writer.WriteLine(" JRC _pc2");
            writer.WriteLine(" SWAP A7");
            writer.WriteLine(" MOVI A3,0");
            writer.WriteLine(" INC  A2");
            writer.WriteLine(" CMP.B A2,A7");
            writer.WriteLine(" JRC 4");
            writer.WriteLine(" MOV.B A2,A7");
            writer.WriteLine(" DEC A2");
            writer.WriteLine(" MOVI A0,6");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" SWAP A7");
            writer.WriteLine("_pc2: MOV.B 1(A4),A2");
            writer.WriteLine(" SWAP A7");
            writer.WriteLine(" MOV.B (A4),A3");
            // Code 13 takes the _pc1 path, which updates the position instead of printing a
            // character.
            writer.WriteLine(" CMP.B A1,13");
            writer.WriteLine(" JRZ _pc1");
            // Codes above 31 branch around the MOV that substitutes 32, a space.
            writer.WriteLine(" CMP.B A1,31");
            writer.WriteLine(" JRA 4");
            writer.WriteLine(" MOV.B A1,32");
            // The position word at _XY goes in A2 for the output service and is then advanced by
            // $0100 and stored back.
            writer.WriteLine(" MOV A2,(_XY)");
            writer.WriteLine(" MOVI A0,4");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" ADD A2,$0100");
            writer.WriteLine(" MOV (_XY),A2");
            // Both exits restore A7, A6 and A5, then return the character itself as the result.
            writer.WriteLine(" POP A7");
            writer.WriteLine(" POP A6");
            writer.WriteLine(" POP A5");
            writer.WriteLine(" POP A0");
            writer.WriteLine(" PUSH A1");
            writer.WriteLine(" JMP A0");
            writer.WriteLine("_pc1: ");
            writer.WriteLine(" MOVI A0,6");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" DEC A7");
            writer.WriteLine(" CMP.B A2,A7");
            writer.WriteLine(" JRZ 2");
            writer.WriteLine(" ADDI A2,1");
            writer.WriteLine(" MOV.B 1(A4),A2");
            writer.WriteLine(" MOV.B (A4),0");
            writer.WriteLine(" POP A7");
            writer.WriteLine(" POP A6");
            writer.WriteLine(" POP A5");
            writer.WriteLine(" POP A0");
            writer.WriteLine(" PUSH A1");
            writer.WriteLine(" JMP A0");

            writer.WriteLine();
            // alloc
            writer.WriteLine("__alloc:");
            writer.WriteLine("  MOV.D A1,(A7)");
            writer.WriteLine("  MOVI A0,7");
            writer.WriteLine("  INT 5");
            writer.WriteLine(" POP A1");
            writer.WriteLine(" PUSH A0");
            writer.WriteLine(" PUSH A1");
            // _exit has no code of its own and shares __alloc's RET.
            writer.WriteLine("_exit:");
            writer.WriteLine("  RET\n");

            // free
            writer.WriteLine("__free:");
            writer.WriteLine(" MOV.D A1,(A7)");
            // The value stored at FMEMORG is subtracted from the argument address before service 8
            // is called; A2, still holding that stored value, is pushed as the result.
            writer.WriteLine(" MOV.D A2,(FMEMORG)");
            writer.WriteLine(" SUB.D A1, A2");
            writer.WriteLine(" MOVI A0,8");
            writer.WriteLine(" INT 5");
            writer.WriteLine(" POP A0");
            writer.WriteLine(" PUSH A2");
            writer.WriteLine(" JMP A0");

            // fsize
            writer.WriteLine("_fsize:");
            // These file routines call INT 4 with the service number in A0 and argument words from
            // (A7) and -4(A7); most push A0 as the result.
            writer.WriteLine(" MOV.D A1,(A7)");
            writer.WriteLine(" MOV.D A0,21");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" POP A1");
            writer.WriteLine(" PUSH A0");
            writer.WriteLine(" JMP A1");

            // The first argument goes in A2 and the second in A1, and A2 is returned rather than
            // A0.
            writer.WriteLine("_fseek:");
            writer.WriteLine(" MOV.D A2,(A7)");
            writer.WriteLine(" MOV.D A1,-4(A7)");
            writer.WriteLine(" MOV.D A0,19");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" POP A1");
            writer.WriteLine(" PUSH A2");
            writer.WriteLine(" JMP A1");

            writer.WriteLine("_ftell:");
            writer.WriteLine(" MOV.D A2,(A7)");
            writer.WriteLine(" MOV.D A0,20");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" POP A1");
            writer.WriteLine(" PUSH A0");
            writer.WriteLine(" JMP A1");

            // The first argument goes to service 17 and A0 is returned.
            writer.WriteLine("__fclose:");
            writer.WriteLine(" MOV.D A1,(A7)");
            writer.WriteLine(" MOV.D A0,17");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" POP A1");
            writer.WriteLine(" PUSH A0");
            writer.WriteLine(" JMP A1");

            // Here the second argument goes in A1 and the first in A4 before service 16.
            writer.WriteLine("__fopen:");
            writer.WriteLine(" MOV.D A1,-4(A7)");
            writer.WriteLine(" MOV.D A4,(A7)");
            writer.WriteLine(" MOV.D A0,16");
            writer.WriteLine(" INT  4");
            writer.WriteLine(" POP A1");
            writer.WriteLine(" PUSH A0");
            writer.WriteLine(" JMP A1");

            // One-word buffer: __fgetc passes its address in A3 with a count of 1 to service 18,
            // and _read stores A1's low byte into it.
            writer.WriteLine("__fgc DW 0");
            writer.WriteLine("__fgetc:");
            writer.WriteLine(" MOV.D A1,(A7)");
            writer.WriteLine(" MOVI A2,1");
            writer.WriteLine(" GADR A3,__fgc");
            writer.WriteLine(" MOV.D A0,18");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" POP A2");
            writer.WriteLine(" PUSH A1");
            writer.WriteLine(" JMP A2");

            // Takes three arguments into A1, A3 and A2 for service 18 and returns A0.
            writer.WriteLine("_read:");
            writer.WriteLine(" MOV.D A1,(A7)");
            writer.WriteLine(" MOV.D A3,-4(A7)");
            writer.WriteLine(" MOV.D A2,-8(A7)");
            writer.WriteLine(" MOV.D A0,18");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" MOVR.B (__fgc),A1");
            writer.WriteLine(" POP A2");
            writer.WriteLine(" PUSH A0");
            writer.WriteLine(" JMP A2");

            writer.WriteLine(" _getkey:");
            writer.WriteLine(" __getkey:");
            // Service 0's result is tested at bit 1; when it is clear the code polls service 7
            // until bit 2 is set and then calls service 10, and both paths return A1.
            writer.WriteLine(" MOVI A0,0");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" BTST A0,1");
            writer.WriteLine(" JRZ 6");
            writer.WriteLine(" POP A2");
            writer.WriteLine(" PUSH A1");
            writer.WriteLine(" JMP A2");
            writer.WriteLine(" MOVI A0,7");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" BTST A0,2");
            writer.WriteLine(" JRZ _getkey");
            writer.WriteLine(" MOVI A0,10");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" POP A2");
            writer.WriteLine(" PUSH A1");
            writer.WriteLine(" JMP A2\n");

            writer.WriteLine(" _hitkey:");
            writer.WriteLine(" __hitkey:");
            // Masking with $04 keeps only bit 2 of service 7's result, the same bit _getkey waits
            // on, so a nonzero result matches the condition that ends _getkey's polling loop.
            writer.WriteLine(" MOVI A0,7");
            writer.WriteLine(" INT 4");
            writer.WriteLine(" AND.D A0,$04");
            writer.WriteLine(" POP A1");
            writer.WriteLine(" PUSH A0");
            writer.WriteLine(" JMP A1\n");

            // The first argument is the port and the second the value; the value is also returned.
            writer.WriteLine(" _IOout:");
            writer.WriteLine(" MOV.D A0,(A7)");
            writer.WriteLine(" MOV.D A1,-4(A7)");
            writer.WriteLine(" OUT A0,A1");
            writer.WriteLine(" POP A0");
            writer.WriteLine(" PUSH A1");
            writer.WriteLine(" JMP A0\n");

            // Reads from the port given as the argument and returns what was read.
            writer.WriteLine(" _IOin:");
            writer.WriteLine(" MOV.D A0,(A7)");
            writer.WriteLine(" IN A1,A0");
            writer.WriteLine(" POP A0");
            writer.WriteLine(" PUSH A1");
            writer.WriteLine(" JMP A0\n");

            writer.WriteLine(" _IOoutb:");
            writer.WriteLine(" MOV.D A0,(A7)");
            writer.WriteLine(" MOV.D A1,-4(A7)");
            writer.WriteLine(" OUT.B A0,A1");
            writer.WriteLine(" POP A0");
            writer.WriteLine(" PUSH A1");
            writer.WriteLine(" JMP A0\n");

            writer.WriteLine(" _IOinb:");
            writer.WriteLine(" MOV.D A0,(A7)");
            // A1 is cleared first so the byte input returns with the upper bits zero.
            writer.WriteLine(" MOVI A1,0");
            writer.WriteLine(" IN.B A1,A0");
            writer.WriteLine(" POP A0");
            writer.WriteLine(" PUSH A1");
            writer.WriteLine(" JMP A0\n");


            // Two arguments go in A1 and A2 for service 22, and A2 is returned.
            writer.WriteLine(" __fputc:");
            writer.WriteLine(" MOV.D A1,(A7)");
            writer.WriteLine(" MOV.D A2,-4(A7)");
            writer.WriteLine(" MOV.D A0,22");
            writer.WriteLine(" INT  4");
            writer.WriteLine(" POP A1");
            writer.WriteLine(" PUSH A2");
            writer.WriteLine(" JMP A1");

            // Converts 32-bit float to integer
            // On input float on top of the stack
            // On output integer on top of the stack

            writer.WriteLine("_ftoi:");
            // _ftoi loads the float from the first argument slot and falls through into _iftoi.
            writer.WriteLine("MOV.D A3,(A7)");

            // Converts 32-bit float in A3 to integer
            // A1=result
            writer.WriteLine("_iftoi:");
            // A5 is saved because it serves as the exponent counter, and it is restored before
            // returning.
            writer.WriteLine(" PUSH A5");
            writer.WriteLine("MOV.D A5, A3"); // A5=exponent
            writer.WriteLine("MOV.D A2, A3"); // A2=holds sign
            writer.WriteLine("AND.D A2,$80000000");
            writer.WriteLine("AND.D A3,$007FFFFF"); // A3=fraction
            writer.WriteLine("AND.D A5,$7FFFFFFF");
            // Two shifts totalling 23 move the 8-bit exponent down to bit 0.
            writer.WriteLine("SRL.D A5,8");
            writer.WriteLine("SRL.D A5,15");
            // Zero exponent and zero fraction together mean the float is zero, so the result is 0.
            writer.WriteLine("MOV.D A0, A3");
            writer.WriteLine("OR.D A0, A5");
            writer.WriteLine("JRNZ 8"); // !(A5==0 && A3==0)
            writer.WriteLine("MOVI A1,0");
            writer.WriteLine("JR FTOI_E"); // return 0
            // The implied leading 1 is set at bit 23, and the bias of 127 is removed from the
            // exponent.
            writer.WriteLine("OR.D A3,$800000"); // Fraction part
            writer.WriteLine("SUB.D A5,127");  // Integral part
            // Exponents above 30 return $7FFFFFFF and negative exponents return 0.
            writer.WriteLine("MOV.D A1,$7FFFFFFF"); // Error

            // Check for overflow
            writer.WriteLine("CMP.D A5,30"); //if(cf>30)
            writer.WriteLine("JRG FTOI_E"); // Overflow, Outpout infinity

            // Check for underflow
            writer.WriteLine("MOVI A1,0");
            writer.WriteLine("CMPI A5,0");
            writer.WriteLine("JRL FTOI_E"); // Underflow : Exponent less than 0. Output 0

            // Convert 23 bits fraction to integer and
            // shift (8 - A5) bits to produce integer
            writer.WriteLine("MOVI A1,1");
            writer.WriteLine("FTOI_1:");
            writer.WriteLine("CMPI A5,0");
            writer.WriteLine("JRZ FTOI_E");
            writer.WriteLine(" SLL.D A1,1");

            // Check if Most significant bit is set
            writer.WriteLine("BTST A3,22");
            writer.WriteLine("JRZ 2");
            writer.WriteLine("BSET A1,0");

            writer.WriteLine("SLL.D A3,1");
            writer.WriteLine("SUBI A5,1");
            writer.WriteLine("JR FTOI_1");

            // Update sign and return result
            writer.WriteLine("FTOI_E:");
            // If the saved sign bit is set, the magnitude is negated.
            writer.WriteLine("BTST A2,31");
            writer.WriteLine("JRZ 2");
            writer.WriteLine("NEG.D A1");
           

            writer.WriteLine(" POP A5");
            // After A5 is restored, the top word is the return address, which the result replaces
            // before the jump.
            writer.WriteLine(" POP A0");
            writer.WriteLine(" PUSH A1");
            writer.WriteLine(" JMP A0");
        }
    }
}
