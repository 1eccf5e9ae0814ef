/*
 * Hands the file named first on the command line to LccAssembler, with -l setting its inclib flag.
 * With -o it then runs a peephole pass over the assembly file named after the input with an
 * 'o.asm' suffix. The pass reloads that file without blank or ';' lines and rewrites it, replacing
 * each PUSH whose POP follows, with only other folded pairs between them, by a MOVI, a MOV.D or
 * nothing. Main's loop and the recursive ropt share the static LineIndex cursor, the intext lines
 * and the PendingLines stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace llcasm
{
    class Program
    {
        /// <summary>
        /// TypeOneHits counts every folded PUSH/POP pair. TypeTwoHits counts the folds whose POP
        /// target equals the pushed operand, so the pair is dropped outright.
        /// </summary>
        public static int TypeOneHits = 0, TypeTwoHits = 0; // optimizer

        /// <summary>
        /// Holds the lines ropt produces for one top-level PUSH; Main writes them newest first,
        /// then clears the stack.
        /// </summary>
        public static Stack<string> PendingLines = new Stack<string>();

        /// <summary>
        /// Holds the trimmed, comment-free lines of the first-pass output; inside Main a local
        /// intext shadows this field.
        /// </summary>
        public static string[] intext;

        /// <summary>
        /// Cursor shared by Main's loop and ropt: ropt advances it past each PUSH and POP it
        /// consumes, and Main resumes after that point.
        /// </summary>
        public static int LineIndex; // optimizer

        /// <summary>
        /// Called with LineIndex on a PUSH and that PUSH's operand; returns true when the PUSH was
        /// consumed by a following POP, leaving LineIndex on that POP.
        /// </summary>
        private static bool ropt(string operand)
        {
            string res;

            // A PUSH right after this one is resolved first; the nested call moves LineIndex past
            // its own pair, so the POP checked below matches this outer PUSH.
            if (LineIndex + 1 < intext.Length && intext[LineIndex + 1].Length > 4) if (intext[LineIndex + 1].Substring(0, 4) == "PUSH")
                {
                    LineIndex++;
                    int sx = LineIndex;
                    // recursively resolve subexpressions

                    if (!ropt(intext[LineIndex].Substring(4)))
                    {
                        // Queues the unfoldable inner PUSH and propagates the failure, so Main
                        // writes the outer PUSH first; e.g. PUSH a, PUSH b, PUSH c, POP x, ADD
                        // emits PUSH a, PUSH b, MOV.D x,c.
                        PendingLines.Push(intext[sx]);
                        return false;
                    }
                }

            // Reads the line after the current one, if there is one.
            if (LineIndex + 1 < intext.Length && intext[LineIndex + 1].Length > 4)
            {
                if (intext[LineIndex + 1].Substring(0, 3) == "POP")
                {
                    // Reads the eight characters after '$' as hex; a value below 16 becomes an
                    // immediate load, so PUSH $0000000A then POP R1 gives MOVI R1,$0000000A.
                    if (operand.IndexOf('$') != -1 && (Convert.ToUInt32(operand.Substring(operand.IndexOf('$') + 1, 8), 16) < 16))
                    {
                        res = "  MOVI " + intext[LineIndex + 1].Substring(3).Trim() + "," + operand.Trim();


                    }
                    else
                    {
                        // Pushing and popping the same operand does nothing, so nothing is queued,
                        // yet both counters still rise.
                        if (intext[LineIndex + 1].Substring(3).Trim() == operand.Trim())
                        {
                            TypeTwoHits++;
                            res = String.Empty;
                        }
                        else
                            res = "  MOV.D " + intext[LineIndex + 1].Substring(3).Trim() + "," + operand.Trim();
                    }


                    if (res != String.Empty) PendingLines.Push(res);

                    // Leaves LineIndex on the consumed POP; Main's loop increment moves past it.
                    LineIndex++;
                    TypeOneHits++;

                    return true;
                }
            }
            return false;
        }


        static void Main(string[] args)
        {
            int hlib = 0;
            int doopt = 0;

            Console.WriteLine("Lcc bytecode to Lion32 assembly\n");

            if (args.Length != 0)
            {
                String file = args[0];
                String intext;
                LccAssembler ld;
                StreamWriter sw;
                int i;

                try
                {
                    intext = File.ReadAllText(file);
                }
                catch (IOException)
                {
                    Console.WriteLine("Can't open file");
                    return;
                }

                // Options after the file name may come in any order; an unknown one is reported
                // and skipped.
                for (i = 1; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "-l":
                            // include lion-vm
                            hlib = 1;
                            break;
                        case "-o":
                            //include optimizer
                            doopt = 1;
                            break;
                        default:
                            Console.WriteLine("Invalid option: " + args[i]);
                            break;
                    }
                }

                ld = new LccAssembler();

                ld.text = intext.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

                LccAssembler.inclib = hlib;
                ld.prepare_ilist();


                ld.parse(file);


                if (doopt == 1)
                {
                    // GetFileNameWithoutExtension also drops the directory, so 'src/prog.lcc'
                    // gives 'progo.asm' in the current directory.
                    string outfname = Path.GetFileNameWithoutExtension(args[0]) + "o.asm";
                    string line;
                    StringBuilder sb = new StringBuilder();
                    List<string> list = new List<string>();


                    // open first pass
                    using (StreamReader sr = new StreamReader(outfname, System.Text.Encoding.GetEncoding(1253)))
                    {
                        while ((line = sr.ReadLine()) != null)
                        {
                            line = line.Trim();

                            // Dropping blank and ';' lines here keeps them out of the rewrite, so
                            // none can sit between a PUSH and its POP.
                            if (line.Length > 0 && line[0] != ';')
                            {
                                list.Add(line);
                            }

                        }
                        sr.Close();
                    }
                    // store source

                    Program.intext = list.ToArray();


                    // create second pass
                    using (sw = new StreamWriter(outfname, false, System.Text.Encoding.GetEncoding(1253)))
                    {
                        // push-pops
                        for (Program.LineIndex = 0; Program.LineIndex < Program.intext.Length - 1; Program.LineIndex++)
                        {
                            if (Program.intext[Program.LineIndex].Length > 5)
                            {
                                if (Program.intext[Program.LineIndex].Substring(0, 4) == "PUSH")
                                {
                                    int aux = Program.LineIndex;

                                    // ropt gets the text after 'PUSH', leading space included. On
                                    // failure the PUSH is written before its queued lines; on
                                    // success those lines replace it.
                                    if (!ropt(Program.intext[Program.LineIndex].Substring(4))) sw.WriteLine(Program.intext[aux]);

                                    // A Stack enumerates newest first, so PUSH a, PUSH b, POP x,
                                    // POP y writes MOV.D y,a before MOV.D x,b.
                                    foreach (string sz in PendingLines)
                                    {
                                        sw.WriteLine(sz);
                                    }

                                    PendingLines.Clear();
                                }
                                else
                                    sw.WriteLine(Program.intext[Program.LineIndex]);

                            }
                            else
                            {
                                sw.WriteLine(Program.intext[Program.LineIndex]);
                            }
                        }
                        // The last line is left when a PUSH/POP fold has already consumed it.
                        if (Program.LineIndex < Program.intext.Length) sw.WriteLine(Program.intext[Program.intext.Length - 1]);

                    }
                    sw.Close();



                    // TypeOneHits already includes the TypeTwoHits cases, since every fold
                    // increments it.
                    Console.WriteLine("Optimizer Done, " + TypeOneHits + " type I Hits, " + TypeTwoHits + " type II Hits");
                }
            }
            else
            {
                Console.WriteLine("No arguments");
                Console.WriteLine("Usage: llcasm filename [-l] [-o]");
            }
        }
    }
}
