/*
 * Tests for the llcasm translator. Most tests write an LCC listing into a temporary directory, run
 * the built llcasm.dll through dotnet, and match runs of lines in the .asm it writes or in its
 * printed messages. Two tests skip the process and use LccAssembler and iline directly. Run and
 * Has are the shared helpers. Stub is the fixed preamble that output begins with.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace llcasm.Tests
{
    public class LlcasmTests
    {
        /// <summary>
        /// Exact opening text of every generated .asm, checked with StartsWith, so any change to
        /// the emitted preamble must be copied here.
        /// </summary>
        const string Stub = "ORG 0\n_XY EQU $4868\nFMEMORG EQU $4864\n MOVR.D (_cmdlbuf),A7\n JRSR __main\n POP A0\n RET\n\n";

        // A proc with a local and an argument, a call, a label with a conditional jump and data.
        const string Listing = "export square\ncode\nproc square 4 0\nADDRLP4 0\nADDRFP4 0\nINDIRI4\nASGNI4\n" +
            "ADDRLP4 0\nINDIRI4\nRETI4\nendproc square 4 0\nproc main 0 4\nCNSTI4 7\nARGI4\nADDRGP4 square\n" +
            "CALLI4\nCNSTI4 100\nGEI4 $3\nLABELV $3\nendproc main 0 4\ndata\nLABELV count\nbyte 4 7\n";

        // Starts the built llcasm.dll with dotnet in a fresh working directory, as a user runs it.
        // Returns what it printed and the .asm it wrote there, or null when it wrote none.
        static (string output, string asm) Run(string listing, params string[] args)
        {
            // Each call gets its own directory, so the .asm found afterwards can only come from
            // this run.
            string dir = Directory.CreateTempSubdirectory("llcasm").FullName;
            var argv = new List<string> { Path.Combine(AppContext.BaseDirectory, "llcasm.dll") };
            // A null listing writes no input file, which the usage and missing-file tests rely on;
            // any extra arguments come after the file name.
            if (listing != null)
            {
                File.WriteAllText(Path.Combine(dir, "t.lcc"), listing);
                argv.Add("t.lcc");
            }
            argv.AddRange(args);
            var start = new ProcessStartInfo("dotnet", argv)
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var p = Process.Start(start);
            // Both streams are joined so a message is found whichever stream the program uses.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // SingleOrDefault gives null when no .asm was written and throws if more than one
            // exists.
            string asm = Directory.GetFiles(dir, "*.asm").Select(File.ReadAllText).SingleOrDefault();
            Directory.Delete(dir, true);
            return (output, asm);
        }

        /// <summary>
        /// The lines must appear consecutively and the last must end a line, but the first may be
        /// the tail of a longer line, so entries without leading spaces still match indented
        /// output.
        /// </summary>
        static void Has(string asm, params string[] lines) => Assert.Contains(string.Join("\n", lines) + "\n", asm);

        [Fact]
        public void TranslateWritesStubProcsLabelsAndData()
        {
            var (_, asm) = Run(Listing);
            Assert.StartsWith(Stub + "; code Segment\n", asm);
            // Prologue of square: A5, A6 and A7 are saved and frame pointers set, then SUB.D SP,4
            // reserves the 4 local bytes from "proc square 4 0"; ADDRLP4 uses A6, ADDRFP4 uses A5,
            // and INDIRI4 becomes POP A1 then PUSH (A1).
            Has(asm, "_square:", " PUSH A5", " PUSH A6", " PUSH A7", " MOV.D A5,A7", " MOV A7,SP", " MOV.D A6,A7", " SUB.D SP,4",
                " MOV.D A1,A6", " PUSH A1", " MOV.D A1,A5", " PUSH A1", " POP A1", " PUSH (A1)");
            // RETI4 jumps to the shared end label; the result is held in A4 while registers are
            // restored in reverse order, then pushed again before jumping to the return address in
            // A1.
            Has(asm, " JR _square_end", "_square_end:", " POP A4", " MOV SP,A7", " POP A7", " POP A6", " POP A5", " POP A1",
                " PUSH A4", " JMP A1");
            // main's 4-byte argument area appears as two subtractions; ARGI4 stores at (A7), and
            // CALLI4 records the argument count and base before JSR.
            Has(asm, " SUB.D A6,4", " SUB.D SP,4", " PUSH $00000007", " POP A1", " MOV.D (A7),A1", " GADR A1,_square", " PUSH A1",
                " POP A1", " MOVR.D (_argnum),1", " MOVR.D (_argbs),A7", " JSR A1");
            // Labels gain a leading underscore, so $3 becomes _$3.
            Has(asm, " CMP.D A2,A1", " JRGE _$3", "_$3:");
            // "byte 4 7" becomes one DD, and the file always closes with __END: RET.
            Assert.EndsWith("; data Segment\n_count:\n DD $00000007\n__END: RET\n", asm);
            // Without -l no runtime routines are emitted.
            Assert.DoesNotContain("_putchar:", asm);
        }

        [Fact]
        public void LibraryOptionAddsRuntimeAfterStub()
        {
            // CRLF line endings must translate the same as LF.
            var (_, asm) = Run(Listing.Replace("\n", "\r\n"), "-l");
            Assert.StartsWith(Stub + "_argnum DD 0\n_argbs DD 0\n_ccargc:\n_argcnt:\n", asm);
            foreach (string label in new[] { "_putchar:", "__alloc:", "__fopen:", "__fclose:", "__fgetc:", "_ftoi:", "_iftoi:" })
                Assert.Contains("\n" + label + "\n", asm);
            // The runtime sits between the stub and the user's procedures.
            Assert.True(asm.IndexOf("_iftoi:") < asm.IndexOf("_square:"));
        }

        [Fact]
        public void OptimizerFoldsPushPopPairs()
        {
            var (output, asm) = Run("proc f 0 0\nADDRGP4 x\nINDIRI4\nCNSTI4 3\nADDI4\nRETI4\nendproc f 0 0\n", "-o");
            // Hit counts are exact, so changing the optimizer's patterns changes this line.
            Assert.Contains("Optimizer Done, 3 type I Hits, 1 type II Hits", output);
            // PUSH A1 / POP A1 is dropped; the nested pair is written inner last.
            Has(asm, "GADR A1,_x", "  MOV.D A2,(A1)", "  MOVI A1,$00000003", "ADD.D A1,A2", "PUSH A1", "JR _f_end");
            // The constant is loaded with MOVI instead of being pushed.
            Assert.DoesNotContain("PUSH $", asm);
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            var (output, asm) = Run(null);
            Assert.Contains("Usage: llcasm filename [-l] [-o]", output);
            Assert.Null(asm);
        }

        [Fact]
        public void MissingFileIsReported()
        {
            var (output, asm) = Run(null, "missing.lcc");
            Assert.Contains("Can't open file", output);
            Assert.Null(asm);
        }

        [Fact]
        public void UnknownOptionIsReportedAndTranslationWritten()
        {
            // A bad option is reported but translation still goes ahead.
            var (output, asm) = Run(Listing, "-x");
            Assert.Contains("Invalid option: -x", output);
            Assert.Contains("_square_end:", asm);
        }

        [Fact]
        public void CallerFillingIlinesGetsFileFromParse()
        {
            // Lines come from the ilines list filled here. The output name is built from the name
            // given to parse: "apicall.x" gives "apicallo.asm" in the test process's current
            // directory, hence the delete.
            var ld = new LccAssembler();
            foreach (string l in new[] { "proc f 0 0", "CNSTI4 5", "RETI4", "endproc f 0 0" })
                ld.ilines.Add(new iline(l));
            ld.parse("apicall.x");
            string asm = File.ReadAllText("apicallo.asm");
            File.Delete("apicallo.asm");
            Has(asm, " PUSH $00000005", " JR _f_end", "_f_end:");
            Assert.EndsWith("__END: RET\n", asm);
        }

        [Fact]
        public void IlineClassifiesLines()
        {
            // A proc line is a directive with three operands: name, locals and arguments.
            var proc = new iline("proc main 4 8");
            Assert.Equal((LineType.Directive, "proc", 3), (proc.ltype, proc.name, proc.OperandCount));
            var label = new iline("LABELV $3");
            Assert.Equal((LineType.Label, "$3"), (label.ltype, label.oper[0]));
            Assert.Equal(LineType.remark, new iline("; note").ltype);
            var add = new iline("ADDRLP4 8");
            // The suffix splits into type 'P' and size 4; the operand stays a string.
            Assert.Equal((LineType.Instruction, 4, 'P', "8"), (add.ltype, add.size, add.type, add.oper[0]));
            var call = new iline("CALLV");
            // With no size digit the size is 0.
            Assert.Equal((LineType.Instruction, 0, 0), (call.ltype, call.size, call.OperandCount));
            Assert.Equal(LineType.undefined, new iline("").ltype);
        }

        [Fact]
        public void ConstantsAndBytesAreEightHexDigits()
        {
            // Negative values are written in two's complement, so -2 gives $fffffffe; a 1-byte
            // item stays decimal in a DB.
            var (_, asm) = Run("CNSTI4 -2\nCNSTU4 255\nbyte 4 -1\nbyte 4 10\nbyte 1 65\n");
            Has(asm, " PUSH $fffffffe", " PUSH $000000ff", " DD $ffffffff", " DD $0000000a", " DB 65");
        }

        [Fact]
        public void ShortSubiOnlyForOffsetsOneToFifteen()
        {
            // Offsets 1 and 15 use SUBI, 16 needs SUB.D, and 0 needs no subtraction.
            var (_, asm) = Run("ADDRLP4 1\nADDRLP4 16\nADDRFP4 15\nADDRFP4 0\n");
            Has(asm, " MOV.D A1,A6", " SUBI A1,1", " PUSH A1", " MOV.D A1,A6", " SUB.D A1,16", " PUSH A1",
                " MOV.D A1,A5", " SUBI A1,15", " PUSH A1", " MOV.D A1,A5", " PUSH A1");
        }

        [Fact]
        public void ArgumentsStackDownAndResetAtCall()
        {
            // Each further ARG goes 4 bytes lower (-4(A7)), and after a call the next ARG is back
            // at (A7); the call to argcnt emits no argument-count or base bookkeeping.
            var (_, asm) = Run("CNSTI4 1\nARGI4\nCNSTI4 2\nARGP4\nADDRGP4 f\nCALLV\nCNSTI4 3\nARGI4\nADDRGP4 argcnt\nCALLI4\n");
            Has(asm, " MOV.D (A7),A1", " PUSH $00000002", " POP A1", " MOV.D -4(A7),A1", " GADR A1,_f", " PUSH A1", " POP A1",
                " MOVR.D (_argnum),2", " MOVR.D (_argbs),A7", " JSR A1", " PUSH $00000003", " POP A1", " MOV.D (A7),A1",
                " GADR A1,_argcnt", " PUSH A1", " POP A1", " JSR A1");
        }

        [Fact]
        public void BlockAssignCopiesWordsThenBytes()
        {
            // 10 bytes copy as two 4-byte words at offsets 0 and 4, then single bytes at 8 and 9,
            // each through A0.
            var (_, asm) = Run("ASGNB 10\n");
            Has(asm, " POP A2", " POP A1", " MOV.D A0,0(A2)", " MOV.D 0(A1),A0", " MOV.D A0,4(A2)", " MOV.D 4(A1),A0",
                " MOV.B A0,8(A2)", " MOV.B 8(A1),A0", " MOV.B A0,9(A2)", " MOV.B 9(A1),A0", "__END: RET");
        }

        [Fact]
        public void SignedAndUnsignedComparesBranchDifferently()
        {
            // Signed compares use JRGE/JRL, and unsigned ones use JRAE, JRC, JRA and JRBE.
            var (_, asm) = Run("GEI4 $1\nGEU4 $1\nLTI4 $1\nLTU4 $1\nGTU4 $1\nLEU4 $1\n");
            Has(asm, " JRGE _$1");
            Has(asm, " JRAE _$1");
            Has(asm, " JRL _$1");
            Has(asm, " JRC _$1");
            Has(asm, " JRA _$1");
            Has(asm, " JRBE _$1");
        }

        [Fact]
        public void SubtractionsKeepOperandOrder()
        {
            // The right operand pops into A1 first, so SUB.D A2,A1 gives left minus right, e.g.
            // buf - 4.
            var (_, asm) = Run("ADDRGP4 buf\nCNSTI4 4\nSUBP4\nCNSTI4 1\nSUBI4\n");
            Has(asm, " GADR A1,_buf", " PUSH A1", " PUSH $00000004", " POP A1", " POP A2", " SUB.D A2,A1", " PUSH A2",
                " PUSH $00000001", " POP A1", " POP A2", " SUB.D A2,A1", " PUSH A2");
        }

        [Fact]
        public void UnknownInstructionIsReported()
        {
            // An unsupported opcode is reported and skipped, and the lines after it are still
            // translated.
            var (output, asm) = Run("ARGB 8\nCNSTI4 1\n");
            Assert.Contains("NOT IMPLEMENTED: ARGB", output);
            Has(asm, " PUSH $00000001");
        }
    }
}
