/*
 * Runs the built program as a separate dotnet process in a new temporary folder, types answers on
 * its standard input, and checks its exit code, console text and files. Image builds a two-entry
 * dtbo image from Blob and BigEndian. The same builder produces both the input and the expected
 * output, with only the framerate and clock rates changed, so whole files can be compared byte for
 * byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DTBOPatch.Tests
{
    /// <summary>
    /// Runs the built program as a user does, with typed answers on its standard input.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void NoArgumentPrintsUsageAndExitsWithOne() {
            // The new empty folder is the working directory, so if it stays empty, the run without
            // an image wrote no files.
            string folder = Directory.CreateTempSubdirectory().FullName;

            (int exitCode, string output) = Run(folder, "", null);

            Assert.Equal(1, exitCode);
            Assert.Contains("<dtbo.img>", output);
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void PatchesListedPanelsAndWritesOut() {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string image = Path.Combine(folder, "dtbo.img");
            // Stray bytes after total_size are dropped from the output
            byte[] input = Image(60, 1000000, 1200).Concat(new byte[] { 0xAA, 0xBB, 0xCC }).ToArray();
            File.WriteAllBytes(image, input);

            (int exitCode, string output) = Run(folder, "\nabc\n30\n90\n", image);

            Assert.Equal(0, exitCode);
            // Splitting on the message and skipping the first piece counts its occurrences. Of the
            // typed empty line, abc, 30 and 90, the range message appears exactly once, and 90 is
            // the answer that is taken.
            Assert.Single(output.Split("The framerate must be >= 60 and <= 90!").Skip(1));
            // Clock rates scale with the framerate from 60 to 90: 1000000 * 90 / 60 = 1500000 and
            // 1200 * 90 / 60 = 1800. The unlisted node keeps 60 and 777 because Image writes it
            // with fixed values.
            Assert.Equal(Image(90, 1500000, 1800), File.ReadAllBytes(image + ".out"));
            // The source image, stray tail included, must stay unchanged; the result goes only to
            // the .out file.
            Assert.Equal(input, File.ReadAllBytes(image));
        }

        /// <summary>
        /// Starts DTBOPatch.dll in a folder, types the input and returns the exit code and output.
        /// </summary>
        static (int, string) Run(string folder, string typed, string image) {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DTBOPatch.dll"));
            if (image != null) {
                start.ArgumentList.Add(image);
            }

            using Process process = Process.Start(start);
            process.StandardInput.Write(typed);
            // Closing standard input gives the program end of input after the typed answers.
            process.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full pipe from blocking the child
            // while the test waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        /// <summary>
        /// Builds a dtbo image of two entries: a listed panel beside an unlisted node (60 Hz, 777),
        /// and a second listed panel.
        /// </summary>
        static byte[] Image(uint framerate, uint clockrate1, uint clockrate2) {
            // In the first blob, the listed panel has a timing child and a NOP before its
            // properties, so those must be skipped to find them.
            byte[] first = new Blob().Begin("")
                .Begin("qcom,mdss_dsi_samsung_fhd_ea8076_cmd")
                .Begin("timing").Prop("qcom,mdss-dsi-panel-name", Encoding.ASCII.GetBytes("panel\0")).End()
                .Nop().Prop("qcom,mdss-dsi-panel-framerate", framerate).Prop("qcom,mdss-dsi-panel-clockrate", clockrate1)
                .End()
                .Begin("qcom,mdss_dsi_other_cmd")
                .Prop("qcom,mdss-dsi-panel-framerate", 60).Prop("qcom,mdss-dsi-panel-clockrate", 777)
                .End()
                .End().Build();
            byte[] second = new Blob().Begin("qcom,mdss_dsi_ss_fhd_ea8076_global_cmd")
                .Prop("qcom,mdss-dsi-panel-framerate", framerate).Prop("qcom,mdss-dsi-panel-clockrate", clockrate2)
                .End().Build();

            // Table header, then one 32-byte entry per blob
            uint totalSize = (uint)(32 + 2 * 32 + first.Length + second.Length);
            List<byte> image = new List<byte>();
            // Android dtbo table header: magic, total size, header size, entry size, entry count,
            // entries offset, page size, version.
            image.AddRange(BigEndian(0xD7B7AB1E, totalSize, 32, 32, 2, 32, 2048, 0));
            // Each entry holds blob size, blob offset, id, revision and four custom words. Blobs
            // start after the 96 bytes of header and entries.
            image.AddRange(BigEndian((uint)first.Length, 96, 0, 0, 0, 0, 0, 0));
            image.AddRange(BigEndian((uint)second.Length, (uint)(96 + first.Length), 1, 0, 0, 0, 0, 0));
            image.AddRange(first);
            image.AddRange(second);
            return image.ToArray();
        }

        static byte[] BigEndian(params uint[] words) {
            // BitConverter gives host byte order, so reversing gives big-endian on a little-endian
            // host.
            return words.SelectMany(word => BitConverter.GetBytes(word).Reverse()).ToArray();
        }

        /// <summary>
        /// Writes the structure and strings blocks of one flattened device tree blob.
        /// </summary>
        class Blob
        {
            readonly List<byte> structs = new List<byte>();
            /// <summary>
            /// Property names, each referenced by its byte offset in this block.
            /// </summary>
            readonly List<byte> strings = new List<byte>();

            public Blob Begin(string name) {
                // Flattened device tree tokens: 1 begins a node, 2 ends one, 3 is a property, 4 a
                // NOP, and 9 ends the structure block.
                structs.AddRange(BigEndian(1));
                Padded(Encoding.ASCII.GetBytes(name + "\0"));
                return this;
            }

            public Blob End() {
                structs.AddRange(BigEndian(2));
                return this;
            }

            public Blob Nop() {
                structs.AddRange(BigEndian(4));
                return this;
            }

            public Blob Prop(string name, uint value) {
                return Prop(name, BigEndian(value));
            }

            public Blob Prop(string name, byte[] value) {
                // The name offset is read before the name is appended, so it points at this name.
                structs.AddRange(BigEndian(3, (uint)value.Length, (uint)strings.Count));
                strings.AddRange(Encoding.ASCII.GetBytes(name + "\0"));
                Padded(value);
                return this;
            }

            public byte[] Build() {
                structs.AddRange(BigEndian(9));
                // 40-byte header: magic, totalsize, off_dt_struct, off_dt_strings, off_mem_rsvmap,
                // version, last_comp_version, boot_cpuid_phys, size_dt_strings, size_dt_struct
                uint totalSize = (uint)(40 + structs.Count + strings.Count);
                List<byte> blob = new List<byte>();
                blob.AddRange(BigEndian(0xD00DFEED, totalSize, 40, (uint)(40 + structs.Count), 40, 17, 16, 0, (uint)strings.Count, (uint)structs.Count));
                blob.AddRange(structs);
                blob.AddRange(strings);
                return blob.ToArray();
            }

            void Padded(byte[] data) {
                structs.AddRange(data);
                // Pads to a 4-byte boundary: 6 bytes get 2 zero bytes, 8 bytes get none.
                structs.AddRange(new byte[(4 - data.Length % 4) % 4]);
            }
        }
    }
}
