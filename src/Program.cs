/*
 * Patches the panel frame rate and clock rate stored in a DTBO image. It asks for a target rate,
 * loads the file, and walks the table of device tree blobs. In each blob it reads the structure
 * block token by token and keeps a stack of the enclosing node names. A framerate or clockrate
 * property under a listed panel node has its big-endian 32-bit value overwritten in the loaded
 * buffer. Every call to ByteArrayToStructure receives bytes that have been reversed, so the
 * Structures types use mirrored field offsets.
 */
using DTBOPatch.Enumerations;
using DTBOPatch.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DTBOPatch
{
    class Program
    {
        /// <summary>
        /// Pins the array so the marshaller can read the struct straight from its address, and
        /// releases the pin in finally even if marshalling throws.
        /// </summary>
        static T ByteArrayToStructure<T>(byte[] bytes) where T : struct {
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try {
                return (T)Marshal.PtrToStructure(
                    handle.AddrOfPinnedObject(),
                    typeof(T));
            } finally {
                handle.Free();
            }
        }

        /// <summary>
        /// Prompts for the rate before touching the file, then patches one in-memory copy and
        /// writes it once at the end. Because bytes is cut to the table header's total_size, any
        /// data past that point is absent from the .out file.
        /// </summary>
        static void Main(string[] args) {
            // Verify argument includes file path
            if (args.Count() < 1) {
                Console.WriteLine("K20/MI9T PRO Refresh Rate Patcher by VellaRel (https://patreon.com/vellarel)");
                Console.WriteLine(string.Format("{0} <dtbo.img>", Path.GetFileName(Assembly.GetExecutingAssembly().Location)));
                Console.WriteLine(string.Format("ex: {0} \"C:\\Users\\VellaRel\\Desktop\\dtbo.img\"", Path.GetFileName(Assembly.GetExecutingAssembly().Location)));

                // Exit application with a status code
                Environment.Exit(1);
            }

            // A property qualifies when any node on the current path equals one of these names
            // exactly.
            string[] entries = { "qcom,mdss_dsi_samsung_fhd_ea8076_cmd",
                                 "qcom,mdss_dsi_samsung_fhd_ea8076_f1_cmd",
                                 "qcom,mdss_dsi_samsung_fhd_ea8076_f1p2_cmd",
                                 "qcom,mdss_dsi_samsung_fhd_ea8076_f1p2_2_cmd",
                                 "qcom,mdss_dsi_samsung_fhd_ea8076_f1mp_cmd",
                                 "qcom,mdss_dsi_ss_fhd_ea8076_cmd",
                                 "qcom,mdss_dsi_ss_fhd_ea8076_global_cmd" };
            string targetFramerate = "qcom,mdss-dsi-panel-framerate";
            string targetClockrate = "qcom,mdss-dsi-panel-clockrate";

            // The prompt accepts 60 to 90 inclusive. Afterwards minimumFramerate is reused to hold
            // each panel's original framerate for clock scaling.
            uint minimumFramerate = 60;
            uint maximumFramerate = 90;
            // It starts at 0, outside the range, so the prompt runs at least once. A failed parse
            // also sets it to 0, so unparsable input just asks again.
            uint targetFramerateHz = 0;
            while ((targetFramerateHz < minimumFramerate) || (targetFramerateHz > maximumFramerate)) {
                Console.Write("Please enter a valid target framerate: ");
                if(uint.TryParse(Console.ReadLine().Trim(), out targetFramerateHz)) {
                    if((targetFramerateHz < minimumFramerate) || (targetFramerateHz > maximumFramerate)) {
                        Console.WriteLine("The framerate must be >= {0} and <= {1}!", minimumFramerate, maximumFramerate);
                    }
                }
            }

            // Read the file as a binary array
            byte[] bytes = File.ReadAllBytes(args[0]);

            // Get the DtTableHeader from the top
            DtTableHeader dtTableHeader = ByteArrayToStructure<DtTableHeader>(bytes.Take(Marshal.SizeOf(typeof(DtTableHeader))).Reverse().ToArray());

            // Resize our bytes array
            bytes = bytes.Take((int)dtTableHeader.total_size).ToArray();

            // Iterate over the number of entries
            for (int i = 0; i < dtTableHeader.dt_entry_count; i++) {
                // Get the DtTableEntry from the main file
                DtTableEntry dtTableEntry = ByteArrayToStructure<DtTableEntry>(bytes.Skip((int)(dtTableHeader.dt_entries_offset + (i * Marshal.SizeOf(typeof(DtTableEntry))))).Take(Marshal.SizeOf(typeof(DtTableEntry))).Reverse().ToArray());

                // Parse the DtHeader
                DtHeader dtHeader = ByteArrayToStructure<DtHeader>(bytes.Skip((int)(dtTableEntry.dt_offset)).Take(Marshal.SizeOf(typeof(DtHeader))).Reverse().ToArray());

                // Extract our DtStrings and DtStructs
                byte[] dtStrings = bytes.Skip((int)(dtTableEntry.dt_offset + dtHeader.off_dt_strings)).Take((int)dtHeader.size_dt_strings).ToArray();
                // Blob header offsets are relative to the blob start, so dt_offset is added. Both
                // slices are copies made by ToArray, so patches go into bytes at absolute offsets,
                // not into dtStructs.
                byte[] dtStructs = bytes.Skip((int)(dtTableEntry.dt_offset + dtHeader.off_dt_struct)).Take((int)dtHeader.size_dt_struct).ToArray();

                // Keep track of our parent nodes
                List<string> nodes = new List<string>();

                // Begin iterating over dtStructs every four bytes
                for (int iStruct = 0; iStruct < dtStructs.Length; iStruct += 4) {
                    // Get the DtNode type
                    DtNodeType dtNodeType = (DtNodeType)BitConverter.ToUInt32(dtStructs.Skip(iStruct).Take(4).Reverse().ToArray(), 0);

                    // The loop's own += 4 consumes the token word, so each branch advances only
                    // past its payload. Begin pushes a name and end pops one, keeping nodes equal
                    // to the path from the root. Other tokens are stepped over as single words.
                    if (dtNodeType == DtNodeType.FTD_BEGIN_NODE) {
                        string name = "root";

                        // The name starts right after the 4-byte token; a zero byte there marks an
                        // empty name, which is kept as root.
                        if (dtStructs.Skip(iStruct + Marshal.SizeOf(typeof(FtdBeginNode))).First() != byte.MinValue) {
                            // Get the name of the node
                            name = Encoding.ASCII.GetString(dtStructs.Skip(iStruct + Marshal.SizeOf(typeof(FtdBeginNode))).TakeWhile(c => c != byte.MinValue).ToArray());

                            // Increment our interator
                            iStruct += name.Length + 1;

                            // Increment through padding, make sure it is a multiple of 4.
                            if ((name.Length + 1) % 4 != 0) {
                                // Example: the name panel (5 chars) plus its NUL is 6 bytes,
                                // padded by 2 to 8. Adding the loop's 4 gives a step of 12,
                                // covering token plus name.
                                iStruct += 4 - ((name.Length + 1) % 4);
                            }
                        } else {
                            // An empty name still fills one padded word, so the step is 8 once the
                            // loop's increment is added.
                            iStruct += 4;
                        }

                        // Add node name to our stack
                        nodes.Add(name);
                    }
                    else if (dtNodeType == DtNodeType.FTD_END_NODE) {
                        // Pop the last element off the list
                        nodes.RemoveAt(nodes.Count - 1);
                    }
                    else if (dtNodeType == DtNodeType.FTD_PROP) {
                        // Parse the FtdProp
                        FtdProp ftdProp = ByteArrayToStructure<FtdProp>(dtStructs.Skip(iStruct).Take(Marshal.SizeOf(typeof(FtdProp))).Reverse().ToArray());

                        // Find the name from the DtStrings
                        string name = Encoding.ASCII.GetString(dtStrings.Skip((int)ftdProp.name_index).TakeWhile(c => c != byte.MinValue).ToArray());

                        // Increment by size of the variable
                        int offset = iStruct + Marshal.SizeOf(typeof(FtdProp));

                        // Extract the value
                        byte[] value = dtStructs.Skip(offset).Take((int)ftdProp.length).ToArray();

                        // Increment our iterator, skipping FtdProp.magic
                        iStruct += Marshal.SizeOf(typeof(FtdProp)) - 4;

                        // Increment our iterator by value length
                        iStruct += (int)ftdProp.length;

                        // Increment through padding, make sure it is a multiple of 4.
                        if(ftdProp.length % 4 != 0) {
                            // The 12-byte header is token, length, name offset; 8 is added here
                            // and 4 by the loop. Example: a 4-byte value gives 8 + 4 + 0 padding +
                            // 4 = 16.
                            iStruct += 4 - (int)(ftdProp.length % 4);
                        }

                        // This is probably a node we want to patch?
                        if (nodes.Any(node => entries.Contains(node))) {
                            if (name.Equals(targetFramerate)) {
                                // The first four value bytes are reversed to read them as a
                                // big-endian 32-bit cell.
                                uint framerateHz = BitConverter.ToUInt32(value.Reverse().ToArray(), 0);

                                // The original framerate is stored so that a later clockrate in
                                // the same blob is scaled by the same ratio.
                                minimumFramerate = framerateHz;

                                // offset is relative to the struct block, so adding the blob and
                                // struct offsets gives the position in the whole file.
                                uint valueOffset = (uint)(dtTableEntry.dt_offset + dtHeader.off_dt_struct + offset);
                                for (int valueIterator = 0; valueIterator < 4; valueIterator++) {
                                    // Writes the new value back big-endian, byte by byte, over the
                                    // original four bytes.
                                    bytes[valueOffset + valueIterator] = BitConverter.GetBytes(targetFramerateHz).Reverse().ToArray()[valueIterator];
                                }

                                Console.WriteLine(String.Format("Patched the framerate {0}/{1} (at location {4}) from {2} to {3} Hz", String.Join("/", nodes), name, framerateHz, targetFramerateHz, valueOffset));
                            } else if (name.Equals(targetClockrate)) {
                                uint clockrateHz = BitConverter.ToUInt32(value.Reverse().ToArray(), 0);

                                // Scales the clock by target over original framerate and truncates
                                // the result. Example: original 60, target 90, clock 1000000 gives
                                // 1500000. Without an earlier framerate, the ratio uses the last
                                // stored value, initially 60.
                                uint targetClockrateHz = (uint)(((double)targetFramerateHz / minimumFramerate) * clockrateHz);

                                uint valueOffset = (uint)(dtTableEntry.dt_offset + dtHeader.off_dt_struct + offset);
                                for (int valueIterator = 0; valueIterator < 4; valueIterator++) {
                                    bytes[valueOffset + valueIterator] = BitConverter.GetBytes(targetClockrateHz).Reverse().ToArray()[valueIterator];
                                }

                                Console.WriteLine(String.Format("Patched the clockrate {0}/{1} (at location {4}) from {2} to {3}", String.Join("/", nodes), name, clockrateHz, targetClockrateHz, valueOffset));
                            }
                        }
                    }
                }
            }

            // Write our modifications to disk
            File.WriteAllBytes(String.Format("{0}.out", args[0]), bytes);

            // Inform user of completion
            Console.WriteLine(String.Format("The patched file has been saved to {0}.out!", Path.GetFileName(args[0])));
            Console.WriteLine("Thanks again for backing my work over at https://patreon.com/vellarel! You're a champ.");

            // Wait for 10 seconds, so the user can read our message
            Thread.Sleep(10000);
        }
    }
}
