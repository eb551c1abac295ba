/*
 * Turns a folder of layered bitmaps into per-block text files of pixel coordinates and mapped
 * values. Run asks for a folder, a block size and a layer height, then reads ColorMap.ini lines of
 * R,G,B,value into a color-to-value dictionary. GeometryMap1.bmp is cut into a grid of blocks,
 * which is listed in Block.ini, and an empty file is created under Block for each block. Each
 * GeometryMapN.bmp, with N counting up from 1, is then walked block by block, and every pixel is
 * appended to its block's file as x,y,z,value. Main wraps Run so that any exception is printed
 * before the program waits for a key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;

namespace GeometryMaker
{
    static class Program
    {
        static void Run(string[] args)
        {
            string FolderPath = null;
            // Repeats until the typed path names an existing directory.
            do
            {
                Console.WriteLine("Input tag.");
                FolderPath = Console.ReadLine();
            } while (!Directory.Exists(FolderPath));

            int BlockSize = 32;
            // TryParse sets BlockSize to 0 when it fails, so the starting 32 never survives; the
            // loop repeats until a number parses.
            do
            {
                Console.WriteLine("Input block size.");
            } while (!int.TryParse(Console.ReadLine(), out BlockSize));

            int Height = 10;
            do
            {
                Console.WriteLine("Input height.");
            } while (!int.TryParse(Console.ReadLine(), out Height));


            // Keys are made with alpha 255, so only fully opaque pixels from GetPixel can match
            // them.
            Dictionary<Color, int> ColorMap = new Dictionary<Color, int>(256);

            Console.WriteLine("Loading ColorMap.ini...");
            if (!File.Exists(Path.Combine(FolderPath, "ColorMap.ini")))
            {
                throw new Exception("ColorMap.ini is not found!");
            }
            using (StreamReader sr = new StreamReader(File.OpenRead(Path.Combine(FolderPath, "ColorMap.ini")), Encoding.ASCII))
            {
                string Str = sr.ReadLine();
                while (Str != null)
                {
                    bool IsValid = false;
                    // The pattern is not anchored at the end, so text after the fourth number is
                    // ignored; for example, "10, 20, 30, 5" maps color (10,20,30) to 5.
                    Match m = Regex.Match(Str, @"\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)", RegexOptions.Compiled);
                    if (m.Success)
                    {
                        int R = 0, G = 0, B = 0, Val = 0;
                        // Since \d+ admits no sign, only an int overflow or a channel above 255
                        // rejects a matched line; the value itself may be any non-negative int.
                        if (
                            int.TryParse(m.Groups[1].Value, out R) && R <= 255 &&
                            int.TryParse(m.Groups[2].Value, out G) && G <= 255 &&
                            int.TryParse(m.Groups[3].Value, out B) && B <= 255 &&
                            int.TryParse(m.Groups[4].Value, out Val))
                        {
                            Color ColorData = Color.FromArgb(255, R, G, B);
                            if (ColorMap.ContainsKey(ColorData))
                            {
                                Console.WriteLine(string.Format("WARNING: The color({0},{1},{2}) is already used.", R, G, B));
                            }
                            // When a color repeats, the later line overwrites the earlier value
                            // after the warning.
                            ColorMap[ColorData] = Val;
                            IsValid = true;
                        }
                    }
                    if (!IsValid)
                    {
                        Console.WriteLine("ERROR: The flollowing line is invalid.");
                        Console.WriteLine(Str);
                    }
                    Str = sr.ReadLine();
                }
            }
            
            Console.WriteLine("Initializing block information... ");

            List<Rectangle> BlockList = new List<Rectangle>();
            if (File.Exists(Path.Combine(FolderPath, "GeometryMap1.bmp")))
            {
                using (StreamWriter sw = new StreamWriter(File.Create(Path.Combine(FolderPath, "Block.ini")), Encoding.ASCII))
                {
                    using (Bitmap BitMap = new Bitmap(Path.Combine(FolderPath, "GeometryMap1.bmp")))
                    {
                        // Edge blocks are clipped to the image; for example, width 100 with block
                        // size 32 gives lefts 0, 32, 64 and 96, and the last block is 4 pixels
                        // wide.
                        for (int Top = 0; Top < BitMap.Height; Top += BlockSize)
                        {
                            for (int Left = 0; Left < BitMap.Width; Left += BlockSize)
                            {
                                Rectangle Region = new Rectangle(Left, Top, Math.Min(Left + BlockSize, BitMap.Width) - Left, Math.Min(Top + BlockSize, BitMap.Height) - Top);
                                // Right and bottom are written as inclusive coordinates, and the
                                // index is the block's position in BlockList before it is added.
                                sw.WriteLine(string.Format("{0},{1},{2},{3},{4}", Left, Top, Region.Right - 1, Region.Bottom - 1, BlockList.Count));
                                BlockList.Add(Region);
                            }
                        }
                    }
                }


                // File.Create truncates each block file, so every run starts with empty files
                // before the layers append to them.
                Directory.CreateDirectory(Path.Combine(FolderPath, "Block"));
                for (int i = 0; i < BlockList.Count; ++i)
                {
                    using (FileStream fs = File.Create(Path.Combine(Path.Combine(FolderPath, "Block"), string.Format("{0}.ini", i))))
                    {
                        ;
                    }
                }
            }
            else
            {
                Console.WriteLine("ERROR: GeometryMap1.bmp is not found.");
            }


            // Layers are read only while consecutively numbered files exist, so a gap in the
            // numbering stops the loop; if GeometryMap1.bmp is missing, BlockList is empty and no
            // pixels are written.
            int Layer = 1;
            string FilePath = "GeometryMap" + Layer + ".bmp";
            while (File.Exists(Path.Combine(FolderPath, FilePath)))
            {
                // z is the base height of the layer; for example, Height 10 at layer 3 gives 20.
                int z = Height * (Layer - 1);

                Bitmap GeometryMap = new Bitmap(Path.Combine(FolderPath, FilePath));

                try
                {
                    Console.WriteLine("Processing: " + FilePath);

                    for (int i = 0; i < BlockList.Count; ++i)
                    {
                        Rectangle CurrentBlock = BlockList[i];
                        using (StreamWriter sw = new StreamWriter(File.OpenWrite(Path.Combine(Path.Combine(FolderPath, "Block"), string.Format("{0}.ini", i))), Encoding.ASCII))
                        {
                            // OpenWrite does not truncate, so seeking to the end appends after the
                            // lines written for earlier layers.
                            sw.BaseStream.Seek(0, SeekOrigin.End);
                            Console.WriteLine(string.Format("  {0} ({1},{2})", i, CurrentBlock.X, CurrentBlock.Y));
                            for (int y = CurrentBlock.Top; y < CurrentBlock.Bottom; ++y)
                            {
                                for (int x = CurrentBlock.Left; x < CurrentBlock.Right; ++x)
                                {
                                    Color Data = GeometryMap.GetPixel(x, y);
                                    int Val = 0;
                                    // An unmapped color is reported, but its line is still written
                                    // with Val 0, the default that TryGetValue leaves.
                                    if (!ColorMap.TryGetValue(Data, out Val))
                                    {
                                        Console.WriteLine(string.Format("ERROR: Invalid color is detected at ({0},{1}).", x, y));
                                    }
                                    sw.WriteLine(string.Format("{0},{1},{2},{3}", x, y, z, Val));
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // The bitmap is released even if writing a block file throws.
                    if (GeometryMap != null)
                    {
                        GeometryMap.Dispose();
                    }
                }

                ++Layer;
                FilePath = "GeometryMap" + Layer + ".bmp";
            }

        }

        static void Main(string[] args)
        {
            try
            {
                // Errors such as a missing ColorMap.ini end up here and are printed instead of
                // ending the process.
                Run(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine("!!!EXCEPTION!!!");
                Console.WriteLine(ex.ToString());
            }
            finally
            {
                Console.WriteLine("Push any key to exit.");
                // The console stays open until a key is pressed, and the key is not echoed.
                Console.ReadKey(true);
            }
        }
    }
}
