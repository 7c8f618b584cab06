/*
 * Static helpers for several independent jobs. They cover local network lookup (IPv4 addresses,
 * MAC addresses and matching a system ID against this machine's MAC list) and packing of bits to
 * bytes. They convert images between GDI+ Image/Bitmap and WPF BitmapImage/BitmapSource, usually
 * via an in-memory PNG or BMP. They read and write raw int and double arrays as binary files, and
 * build hex trace strings, file-name timestamps and small list and argument helpers. A few methods
 * chain: ByteArrayToBitmapImage builds on ByteArrayToImage, and VerifySystemID(string) compares
 * against GetAllSystemMacAddresses.
 */
using System.Collections.Generic;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static System.Math;

namespace BranoTro.Common
{
    public static class Utility
    {
        public static string GetIP4Address(List<string> avoidIPs = null, string ipRegex = null)
        {
            string IP4Address = string.Empty;

            foreach (IPAddress IPA in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (avoidIPs != null && avoidIPs.Contains(IPA.ToString()))
                    continue;
                
                if (IPA.AddressFamily == AddressFamily.InterNetwork)
                {
                    if (string.IsNullOrWhiteSpace(ipRegex))
                    {
                        IP4Address = IPA.ToString();
                        break;
                    }
                    else
                    {
                        Match m = Regex.Match(IPA.ToString(), ipRegex);
                        if (m.Success)
                        {
                            IP4Address = IPA.ToString();
                            break;
                        }
                    }
                }
            }
            
            //If IP4Address is empty, get IP4Address without Regex check.
            if (string.IsNullOrWhiteSpace(IP4Address) && ipRegex != null)
                return GetIP4Address(avoidIPs, null);

            return IP4Address;
        }

        public static string[] GetAllLocalIPv4(NetworkInterfaceType _type)
        {
            List<string> ipAddrList = new List<string>();
            // OrderBy on the OperationalStatus enum puts Up (value 1) before Down and the other
            // states. OrderBy is a stable sort, so interfaces with the same status keep their
            // original order.
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.NetworkInterfaceType == _type && x.OperationalStatus != OperationalStatus.NotPresent).OrderBy(x => x.OperationalStatus))
            {
                foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipAddrList.Add(ip.Address.ToString());
                    }
                }
            }

            return ipAddrList.ToArray();
        }

        public static bool ValidateIPv4(string ipString)
        {
            byte tempForParsing;
            if (string.IsNullOrWhiteSpace(ipString))
            {
                return false;
            }
            var splitValues = ipString.Split('.');
            if (splitValues.Length != 4)
            {
                return false;
            }
            // Each of the four parts must parse as a byte, so "256" and the empty part in "1..2.3"
            // fail. NumberStyles.Any also accepts parts such as " 10" or "+5".
            return splitValues.All(r => byte.TryParse(r, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out tempForParsing));
        }

        public static byte ConvertBoolArrayToByte(bool[] source)
        {
            byte result = 0;
            // Bits are right-aligned and the first element is the most significant. For {true,
            // false, true}, startIndex starts at 5, sets bit 2 (4), skips bit 1 and sets bit 0
            // (1), giving 5. An empty array gives 0.
            int startIndex = 8 - source.Length;
            foreach (bool b in source)
            {
                if (b)
                    result |= (byte)(1 << (7 - startIndex));
                startIndex++;
            }

            return result;
        }

        public static bool[] ConvertByteToBoolArray(byte b)
        {
            bool[] binary = new bool[8];

            for (int i = 0; i < 8; i++)
                binary[i] = ((b & (1 << i)) == 0) ? false : true;

            // The bits are filled least-significant first and then reversed, so index 0 is the
            // most significant bit. For example, 5 gives [F,F,F,F,F,T,F,T], which
            // ConvertBoolArrayToByte turns back into 5.
            Array.Reverse(binary);

            return binary;
        }

        public static byte[] ImageToByteArray(Image imageIn)
        {
            using (var ms = new MemoryStream())
            {
                // Always encodes as PNG, whatever format the source image was loaded from.
                imageIn.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        public static Image ByteArrayToImage(byte[] byteArrayIn)
        {
            // The stream must stay open for the lifetime of the image, so it is not disposed here.
            var ms = new MemoryStream(byteArrayIn);
            // Any format GDI+ can decode is accepted here, not only the PNG produced by
            // ImageToByteArray.
            Image returnImage = Image.FromStream(ms);
            return returnImage;
        }

        public static string DataByte2TraceStr(byte[] buf, int len)
        {
            // Only the first len bytes are shown, as space-separated uppercase hex. For example,
            // {0x0A, 0xFF, 0x01} with len 2 gives "0A FF". A len larger than buf.Length makes
            // Array.Copy throw.
            if (len != buf.Length)
            {
                byte[] _buf = new byte[len];
                System.Array.Copy(buf, _buf, len);

                return BitConverter.ToString(_buf).Replace("-", " ");
            }
            
            return BitConverter.ToString(buf).Replace("-", " ");
        }

        public static string Data2TraceStr(char[] buf, int length) 
        {
            // The whole array becomes a string before truncation, so length counts chars, not
            // bytes.
            string s = new string(buf);
            
            return Data2TraceStr(s, length);
        }

        public static string Data2TraceStr(string buf, int len)
        {
            string _buf = buf.Substring(0, len);
            // Encoding.Default is the system code page on .NET Framework and UTF-8 on .NET Core.
            // For non-ASCII chars the byte count, and so the hex output, can be longer than len.
            byte[] b = Encoding.Default.GetBytes(_buf);
           
            return BitConverter.ToString(b).Replace("-", " ");
        }

        /// <summary>
        /// BitmapImage to Bitmap
        /// https://docs.microsoft.com/ko-kr/dotnet/api/system.windows.media.imaging.pngbitmapencoder.frames
        /// To convert from BitmapImage: Encode a BitmapImage instance using a BitmapEncoder. Add the BitmapImage to the Frames property of the encoder.--> stream
        /// </summary>
        /// <param name="bitmapImage"></param>
        /// <returns></returns>
        public static System.Drawing.Bitmap BitmapImage2Bitmap(System.Windows.Media.Imaging.BitmapImage bitmapImage)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapImage));
                enc.Save(outStream);
                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(outStream);

                // Copying into a new Bitmap detaches the result from outStream, which is disposed
                // when the using block ends. A Bitmap built on a stream needs that stream for its
                // whole lifetime.
                return new System.Drawing.Bitmap(bitmap);
            }
        }

        /// <summary>
        /// Same PNG round trip as BitmapImage2Bitmap, but it accepts any BitmapSource, for example
        /// a RenderTargetBitmap.
        /// </summary>
        public static Bitmap BitmapSource2Bitmap(BitmapSource bitmapImage)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapImage));
                enc.Save(outStream);
                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(outStream);

                return new System.Drawing.Bitmap(bitmap);
            }
        }

        public static BitmapSource GenerateBitmapSource(UIElement element, double renderWidth, double renderHeight)
        {
            BitmapSource bs = GenerateBitmapSource(element);
            bs.Freeze();
            // The scale factors map the element's laid-out size onto the requested size. For
            // example, a 200x100 element rendered at 400x50 is scaled by 2 and 0.5.
            ScaleTransform st = new ScaleTransform(renderWidth / element.RenderSize.Width, renderHeight / element.RenderSize.Height);
            var tbs = new TransformedBitmap(bs, st);

            return tbs;
        }

        public static BitmapSource PadBitmapSource(BitmapSource source, int paddingX, int paddingY)
        {
            // Widths are in device-independent units at 96 DPI and are truncated to int. For
            // example, a 100x50 source with padding 10 and 5 gives a 120x60 bitmap, with the image
            // drawn at (10,5) and transparent margins.
            var target = new RenderTargetBitmap(
                (int)source.Width + paddingX * 2, (int)source.Height + paddingY * 2,
                96, 96, // WPF's usual DPI
                PixelFormats.Default);
            var visual = new DrawingVisual();

            using (var context = visual.RenderOpen())
            {
                context.DrawImage(source, new Rect(paddingX, paddingY, source.Width, source.Height));
            }

            target.Render(visual);

            return target;
        }

        public static BitmapSource GenerateBitmapSource(UIElement elt)
        {
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)elt.RenderSize.Width, (int)elt.RenderSize.Height, 96d, 96d, PixelFormats.Default);
            // VisualOffset is a non-public WPF property found by reflection. Zeroing it while
            // rendering draws the element at the bitmap's origin instead of shifted by its
            // position in its parent.
            PropertyInfo visOffsetPropertyInfo = elt.GetType().GetProperty("VisualOffset", BindingFlags.NonPublic | BindingFlags.Instance);
            System.Windows.Vector visualOffsetOrg = (System.Windows.Vector)visOffsetPropertyInfo.GetValue(elt, null);

            visOffsetPropertyInfo.SetValue(elt, new System.Windows.Vector(), null);

            rtb.Render(elt);

            // The original offset is put back so the element's on-screen layout is unchanged
            // afterwards.
            visOffsetPropertyInfo.SetValue(elt, visualOffsetOrg, null);

            return rtb;
        }

        public static BitmapImage ByteArrayToBitmapImage(byte[] byteArrayIn)
        {
            // The bytes are decoded with GDI+ and re-encoded as PNG, so any format GDI+ reads can
            // end up in a WPF BitmapImage.
            Image i = ByteArrayToImage(byteArrayIn);

            using (var ms = new MemoryStream())
            {
                i.Save(ms, ImageFormat.Png);
                ms.Position = 0;

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = ms;
                // OnLoad makes EndInit read all pixels right away, so ms can be disposed on
                // return. Freeze then makes the image read-only and usable from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();

                return image;
            }
        }

        /// <summary>
        /// Bitmap to BitmapImage
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static BitmapImage Bitmap2BitmapImage(System.Drawing.Bitmap bitmap)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                // The bitmap is encoded as BMP in memory here, unlike the PNG used by the other
                // conversions.
                bitmap.Save(ms, ImageFormat.Bmp);
                ms.Position = 0;

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = ms;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                
                return image;
            }
        }

        /// <summary>
        /// Byte array to BitmapImage
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static BitmapImage ConvertByteArrayToBitmapImage(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                stream.Seek(0, SeekOrigin.Begin);
                BitmapImage result = new BitmapImage();
                result.BeginInit();
                result.StreamSource = stream;
                // OnLoad is required because the stream is disposed when this method returns. WPF
                // decodes the bytes directly, with no GDI+ step.
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.EndInit();
                result.Freeze();
                
                return result;
            }
        }

        /// <summary>
        /// BitmapImage to Byte array
        /// </summary>
        /// <param name="bitmapImage"></param>
        /// <returns></returns>
        public static byte[] ConvertBitmapImage2ByteArray(BitmapImage bitmapImage)
        {
            byte[] data;
            using (MemoryStream ms = new MemoryStream())
            {
                // Always produces PNG bytes, whatever format the BitmapImage was loaded from.
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
                encoder.Save(ms);
                data = ms.ToArray();
            }

            return data;
        }

        public static void SaveToFile(BitmapImage image, string filePath)
        {
            // The file is written as PNG regardless of the extension in filePath, and
            // FileMode.Create overwrites any existing file.
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));

            using (FileStream image_stream = new FileStream(filePath, FileMode.Create))
            {
                encoder.Save(image_stream);
            }
        }

        public static bool SaveDoubleArrayToFile(string filename, double[] dary)
        {
            bool res = true;
            
            try
            {
                // The doubles are written as raw 8-byte values in memory order, with no header, so
                // three doubles make a 24-byte file. Any exception, including a null array, makes
                // the method return false.
                byte[] b = new byte[dary.Length * 8];
                System.Buffer.BlockCopy(dary, 0, b, 0, b.Length);

                //to file
                File.WriteAllBytes(filename, b);
            }
            catch
            {
                res = false;
            }
            
            return res;
        }

        public static double[] ReadDoubleArrayFromFile(string filename)
        {
            double[] resAry = null;
            try
            {
                //from file
                byte[] tmp = File.ReadAllBytes(filename);

                // The length is rounded down, but the copy still uses every byte of the file. A
                // 20-byte file gets a 2-element array, the 20-byte copy overflows its 16 bytes and
                // throws, and the method returns null. A missing file also gives null.
                resAry = new double[tmp.Length / 8];
                System.Buffer.BlockCopy(tmp, 0, resAry, 0, tmp.Length);
            }
            catch
            {
                resAry = null;
            }

            return resAry;
        }

        public static bool SaveIntArrayToFile(string filename, int[] dary)
        {
            bool res = true;

            try
            {
                // Same format as SaveDoubleArrayToFile, but with 4 bytes per int and no header.
                byte[] b = new byte[dary.Length * 4];
                Buffer.BlockCopy(dary, 0, b, 0, b.Length);

                //to file
                File.WriteAllBytes(filename, b);
            }
            catch
            {
                res = false;
            }

            return res;
        }

        public static int[] ReadIntArrayFromFile(string filename)
        {
            int[] resAry = null;
            try
            {
                //from file
                byte[] tmp = File.ReadAllBytes(filename);

                // As with doubles, a file length that is not a multiple of 4 makes BlockCopy
                // throw, which returns null rather than a shortened array.
                resAry = new int[tmp.Length / 4];
                Buffer.BlockCopy(tmp, 0, resAry, 0, tmp.Length);
            }
            catch
            {
                resAry = null;
            }

            return resAry;
        }


        public static string ListToString<T>(this List<T> l)
        {
            // A null or empty list gives "", and otherwise the result looks like "(1,2,3)". A null
            // element throws, because ToString is called on it.
            if (l == null || l.Count == 0)
                return "";

            string res = "(";
            for (int i = 0; i < l.Count; i++)
            {
                if (i != (l.Count - 1))
                    res += l[i].ToString() + ",";
                else
                    res += l[i].ToString();
            }

            res += ")";

            return res;
        }

        public static string DateTimeToFileName(this DateTimeOffset dt, bool add_sec = false)
        {
            // Produces yyyyMMdd-HHmm from dt's own local components with no UTC conversion; with
            // add_sec the seconds are appended without a separator, as in -HHmmss.
            string res = string.Format("{0}{1}{2}-{3}{4}",
                dt.Year, dt.Month.ToString("00"), dt.Day.ToString("00"),
                dt.Hour.ToString("00"), dt.Minute.ToString("00"));

            if (add_sec)
                res += dt.Second.ToString("00");

            return res;
        }

        public static void GetVersionAndBuild(out string version, out string build)
        {
            version = "";
            build = "";

            //like 3.1.0.11 (3.1.0 + IS build 11)
            string verStr = Assembly.GetEntryAssembly()?.GetName()?.Version.ToString();
            // Both outputs stay "" if there is no entry assembly or the version string does not
            // have exactly four parts.
            if (verStr == null)
                return;
            string[] verTokens = verStr.Split(new char[] { '.' });
            
            if (verTokens.Length != 4)
                return;

            version = verTokens[0] + "." + verTokens[1] + "." + verTokens[2];
            build = verTokens[3] ?? "";
        }

        public static string GetArgumentValue(string[] args, string parameter)
        {
            if (args == null || parameter == null)
                return null;

            // Returns the token after the first occurrence of parameter, so {"-port","80"} with
            // "-port" gives "80". The next token is returned even if it is another flag. Null is
            // returned when parameter is absent or is the last token.
            if (args.Contains(parameter))
            {
                int paramIndex = -1;
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == parameter)
                    {
                        paramIndex = i;
                        break;
                    }
                }

                // A parameter in the last position gives a null value.
                if (paramIndex < (args.Length - 1))
                {
                    return args[paramIndex + 1];
                }
            }

            return null;
        }

        public static int FindFlatResultIndex(string resultType, List<List<string>> flatResults)
        {
            int i = 0;
            int result = -1;
            // Returns the index of the last list whose first element equals resultType and that
            // has at least two elements, or -1 if none does. Null lists are skipped but still
            // counted. For example, [["A","1"], null, ["A"], ["A","2"]] with "A" gives 3, and
            // ["A"] alone would not match.
            foreach(List<string> fr in flatResults)
            {
                if (fr != null)
                {
                    if (fr.Count > 1)
                    {
                        if (fr[0] == resultType)
                            result = i;
                    }
                }
                i++;
            }

            return result;
        }

        public static List<string> GetHeaders(List<Tuple<string, string>> results)
        {
            List<string> headers = new List<string>();
            // The output keeps input order, so GetHeaders and GetValues on the same list line up
            // index by index.
            foreach (Tuple<string, string> item in results)
                headers.Add(item.Item1);
            return headers;
        }

        public static List<string> GetValues(List<Tuple<string, string>> results)
        {
            List<string> values = new List<string>();
            foreach (Tuple<string, string> item in results)
                values.Add(item.Item2);
            return values;
        }

        public static string GetSystemMacAddress()
        {
            // The loop body returns on the first interface after sorting by status (Up first).
            // That MAC is returned even when the interface has no physical address, which yields
            // "". With no interfaces at all, the result is string.Empty.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().OrderBy(x => x.OperationalStatus))
            {
                string mac = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(z => z.ToString("X2")).ToArray());
                return mac;
            }

            return string.Empty;
        }

        public static bool VerifySystemID(string systemID)
        {
            // Compares against this machine's MAC list in GetAllSystemMacAddresses format:
            // uppercase hex with no separators, joined by ';'.
            return VerifySystemID(systemID, GetAllSystemMacAddresses());
        }

        public static bool VerifySystemID(string list1, string list2)
        {
            // Returns true if the two ';'-separated lists share at least one exact entry. For
            // example, "AABB;CCDD" and "CCDD" match. The comparison is case-sensitive, and null or
            // blank input gives false.
            if (string.IsNullOrWhiteSpace(list1) || string.IsNullOrWhiteSpace(list2))
                return false;

            List<string> addr1 = new List<string>(list1.Split(';'));
            List<string> addr2 = new List<string>(list2.Split(';'));

            return addr1.Intersect(addr2).Any();
        }

        public static bool VerifySystemID(List<string> list1, List<string> list2)
        {
            // Unlike the string overload there is no null or empty guard, so a null list makes
            // Intersect throw.
            return list1.Intersect(list2).Any();
        }

        public static string GetAllSystemMacAddresses()
        {
            List<string> macAddresses = new List<string>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().OrderBy(x => x.OperationalStatus))
            {
                // Interfaces without a physical address produce "" and are left out. For example,
                // two adapters give "001122334455;66778899AABB".
                string mac = string.Join("", nic.GetPhysicalAddress().GetAddressBytes().Select(z => z.ToString("X2")).ToArray());
                if (!string.IsNullOrWhiteSpace(mac))
                    macAddresses.Add(mac);
            }
            string result = string.Join(";", macAddresses);
            return result;
        }

        /// <summary>
        /// Colon-separated form, including "" for interfaces without a physical address. The
        /// interface list is fetched when the method is called, but sorting and formatting run each
        /// time the result is enumerated.
        /// </summary>
        public static IEnumerable<string> GetAllMacAddresses() => NetworkInterface.GetAllNetworkInterfaces().OrderBy(x => x.OperationalStatus).Select(nic => string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(z => z.ToString("X2")).ToArray()));
    }
}
