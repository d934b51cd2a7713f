using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Graphics;
using MiniReader.Helpers;

namespace MiniReader.Application.Printing
{
    /// <summary>
    /// Builds one print job as a list of byte segments; empty segments mark pauses that the sender
    /// turns into a readiness check before the next segment.
    /// </summary>
    public class PrintJob
    {
        public const string TAG = nameof(PrintJob);

        public static byte[] CMD_INIT => new byte[] { 27, 64 };     // ESC @

        public const int CHARACTERS_PER_LINE = 32;

        public static byte[] CMD_DOUBLESTRIKEMODE => new byte[] { 27, 71, 255 };      // ESC G n

        public enum CharacterSize
        {
            Default,
            DoubleHeight,
            DoubleWidth,
            DoubleHeightDoubleWidth
        }

        public static byte[] CMD_SET_CHINESE_CHARACTER_MODE => new byte[] { 28, 38 }; // FS &       
        public static byte[] CMD_CANCEL_CHINESE_CHARACTER_MODE => new byte[] { 28, 46 }; // FS .
        public static byte[] CMD_SET_CODEPAGE_FIRST_PART => new byte[] { 27, 116 };   // ESC t
        private static byte[] CMD_CHARACTERSIZE_1H1W => new byte[] { 29, 33, 0 };  // GS ! n
        private static byte[] CMD_CHARACTERSIZE_2H1W => new byte[] { 29, 33, 1 };  // GS ! n
        private static byte[] CMD_CHARACTERSIZE_1H2W => new byte[] { 29, 33, 16 };  // GS ! n
        private static byte[] CMD_CHARACTERSIZE_2H2W => new byte[] { 29, 33, 17 };  // GS ! n

        private static byte[] CMD_UNDERLINE_CANCEL => new byte[] { 27, 45, 0 };  // ESC - n = 0
        private static byte[] CMD_UNDERLINE_MODE1 => new byte[] { 27, 45, 1 };  // ESC - n = 1
        private static byte[] CMD_UNDERLINE_MODE2 => new byte[] { 27, 45, 2 };  // ESC - n = 2

        public enum UnderlineMode
        {
            NoUnderline,
            WeakUnderline,
            StrongUnderline
        }

        private static byte[] CMD_SELECT_FONTA => new byte[] { 27, 77, 0 };  // ESC M n = 0 
        private static byte[] CMD_SELECT_FONTB => new byte[] { 27, 77, 1 };  // ESC M n = 1
        public enum FontType
        {
            FontA,
            FontB,
        }

        public enum Codepage
        {
            Default = 0,
            /// <summary>
            /// <see cref="https://en.wikipedia.org/wiki/Code_page_936"/> (confirmed for TP76) used in Simplified Chinese for the People's Republic of China
            /// </summary>
            Chinese_936 = 936,
            /// <summary>
            /// <see cref="https://en.wikipedia.org/wiki/Windows-1250"/> confirmed for TP76
            /// Eastern European languages such as Polish, Czech, Hungarian, Croatian, and Romanian.
            /// </summary>
            Latin2_1250 = 1250,
            Cyrillic_1251 = 1251,         // <see cref="https://en.wikipedia.org/wiki/Windows-1251"/>
            Latin1_1252 = 1252,           // <see cref="https://en.wikipedia.org/wiki/Windows-1252"/>
            Greek_1253 = 1253,            // <see cref="https://en.wikipedia.org/wiki/Windows-1253"/>
            Turkish_1254 = 1254,          // <see cref="https://en.wikipedia.org/wiki/Windows-1254"/>
            Hebrew_1255 = 1255,           // <see cref="https://en.wikipedia.org/wiki/Windows-1255"/>
            Arabic_1256 = 1256,           // <see cref="https://en.wikipedia.org/wiki/Windows-1256"/>
            Baltic_1257 = 1257,           // <see cref="https://en.wikipedia.org/wiki/Windows-1257"/>
            Vietnamese1258 = 1258         // <see cref="https://en.wikipedia.org/wiki/Windows-1258"/>             

        }

        /// <summary>
        /// Shared by all jobs: a job reads the code page when it is built and when text is added,
        /// so changing it mid-job mixes encodings.
        /// </summary>
        private static Codepage _codepage;
        private static Encoding _encoding;

        /// <summary>
        /// Ensures an encoding exists before any job is created, so AddText never runs with a null
        /// encoding.
        /// </summary>
        static PrintJob()
        {
            SetCodepage(Codepage.Default);
        }




        private readonly List<byte[]> _data = new List<byte[]>();
        private int _bytesSinceLastPause;

        public PrintJob()
        {
            AddInitCommands();
        }

        /// <summary>
        /// Default maps to CP-1252; if the platform cannot supply the encoding, it falls back to
        /// ASCII while still announcing CP-1252 to the printer.
        /// </summary>
        public static void SetCodepage(Codepage codepage)
        {
            _codepage = codepage == Codepage.Default ? Codepage.Latin1_1252 : codepage;

            try
            {
                _encoding = Encoding.GetEncoding((int)_codepage);
            }
            catch (Exception e)
            {
                Logger.Warn(nameof(PrintJob), nameof(SetCodepage), e);
                _codepage = Codepage.Latin1_1252;
                _encoding = Encoding.ASCII;
            }
        }

        /// <summary>
        /// Sets the active code page to the next-best option for the given 
        /// code page, or if none, for the given display language code.
        /// 
        /// Primarily expects the two-letter language code like "de", but also
        /// handles two-letter + country-code combinations, e.g. "de-CH", to the best of its abilities.
        /// 
        /// The language code is only used if the code page is <see cref="Codepage.Default"/>.
        /// </summary>
        /// <param name="codepage"></param>
        /// <param name="displayLanguageCode"></param>
        public static void SetCodepage(Codepage codepage, string displayLanguageCode)
        {
            // The language code is consulted only for Default, so an explicit code page always
            // wins.
            if (codepage == Codepage.Default)
            {
                string languageCode = displayLanguageCode;

                if (string.IsNullOrEmpty(languageCode))
                {
                    languageCode = AndroidLanguageHelper.GetTwoLetterSystemLanguageCode();
                }

                codepage = GetCodepageFromLanguageCode(languageCode);
            }

            SetCodepage(codepage);
        }

        /// <summary>
        /// The order matters: reset first, then select the character mode and table, so the reset
        /// does not undo them.
        /// </summary>
        private void AddInitCommands()
        {
            AddBytes(CMD_INIT);

            if (_codepage == Codepage.Chinese_936)
            {
                AddBytes(CMD_SET_CHINESE_CHARACTER_MODE);
            }
            else
            {
                // Disable (especially useful on TP76), because otherwise some special characters are not printed.
                AddBytes(CMD_CANCEL_CHINESE_CHARACTER_MODE);

                // ESC t takes one byte that selects the printer's table, which differs from the
                // Windows code page number, e.g. CP-1252 is sent as 16.
                AddBytes(CMD_SET_CODEPAGE_FIRST_PART.Concat(new[] { GetCodepageCommandParam(_codepage) }).ToArray());
            }

            // Seems that the printers need this (otherwise some printed characters get garbled), but keep it shorter because otherwise sometimes characters are removed
            AddPause();
        }

        /// <summary>
        /// Throws for any code page added to the enum without a label here.
        /// </summary>
        public static string GetCodepageLabel(Codepage encoding)
        {
            switch (encoding)
            {
                case Codepage.Default:
                    return "Default";
                case Codepage.Latin2_1250:
                    return "Latin-2 (CP-1250)";
                case Codepage.Cyrillic_1251:
                    return "Cyrillic (CP-1251)";
                case Codepage.Latin1_1252:
                    return "Latin-1 (CP-1252)";
                case Codepage.Greek_1253:
                    return "Greek (CP-1253)";
                case Codepage.Turkish_1254:
                    return "Turkish (CP-1254)";
                case Codepage.Hebrew_1255:
                    return "Hebrew (CP-1255)";
                case Codepage.Arabic_1256:
                    return "Arabic (CP-1256)";
                case Codepage.Baltic_1257:
                    return "Baltic (CP-1257)";
                case Codepage.Vietnamese1258:
                    return "Vietnamese (CP-1258)";
                case Codepage.Chinese_936:
                    return "Chinese (GBK)";   
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Only the first two letters are used, so "de-CH" maps like "de". A one-character code
        /// throws in Substring.
        /// </summary>
        private static Codepage GetCodepageFromLanguageCode(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode))
            {
                return Codepage.Latin1_1252;
            }

            switch (languageCode.ToLower().Substring(0, 2))
            {
                case "de":
                case "en":
                case "fr":
                case "it":
                case "es":
                case "ca":
                case "pt":
                case "nl":
                case "sv":
                case "no":
                case "fi":
                case "da":
                case "is":
                    return Codepage.Latin1_1252;

                case "zh":
                case "zf":
                case "ja":
                    return Codepage.Chinese_936;

                case "cs":
                case "hu":
                case "pl":
                case "hr":
                case "sk":
                case "sl":
                case "ro":
                case "bs":
                case "sq":
                    return Codepage.Latin2_1250;

                case "ru":
                case "sr":
                case "bg":
                case "mk":
                case "uk":
                case "be":
                case "kk":
                case "mn":
                case "tt":
                    return Codepage.Cyrillic_1251;

                case "el":
                    return Codepage.Greek_1253;

                case "tr":
                    return Codepage.Turkish_1254;

                case "he":
                    return Codepage.Hebrew_1255;

                case "ar":
                case "fa":
                case "ur":
                    return Codepage.Arabic_1256;

                case "et":
                case "lv":
                case "lt":
                    return Codepage.Baltic_1257;

                case "vi":
                    return Codepage.Vietnamese1258;

                default:
                    return Codepage.Latin1_1252;
            }
        }

        /// <summary>
        /// Each array is sent separately; empty arrays are pause markers.
        /// </summary>
        public byte[][] GetData()
        {
            return _data.ToArray();
        }

        /// <summary>
        /// Finishes the segment of data collected so far (and sent to the printer buffer), adds an empty segment and continue adding more data.
        /// 
        /// Main use case: Need to give some time for the printer to process a data segment, because otherwise some data in the printer buffer might get
        /// lost, resulting in partial garbled output.
        /// </summary>
        public void AddPause()
        {
            // An empty segment is the pause marker; resetting the counter starts a new buffer-size
            // window.
            _data.Add(new byte[] { });
            _bytesSinceLastPause = 0;
        }

        /// <summary>
        /// Add raw ESC/POS commands for the printer. 
        /// 
        /// See EPOS document for the list of supported commands
        /// </summary>
        /// <param name="data"></param>
        public void AddBytes(byte[] data)
        {
            // Empty input is skipped so it is never mistaken for a pause marker.
            if (data.Length == 0)
                return;

            // The pause is inserted before the segment that would push the running total past the
            // buffer size, e.g. 16000 plus 500 bytes inserts a pause and then adds the 500.
            _bytesSinceLastPause += data.Length;

            if (_bytesSinceLastPause > PRINTER_BUFFER_SIZE)
            {
                AddPause();
            }
        
            _data.Add(data);
        }

        /// <summary>
        /// The counter restarts at the segment that crossed the limit, so a single segment larger
        /// than this is still sent whole.
        /// </summary>
        public const int PRINTER_BUFFER_SIZE = 16384;

        public void AddText(string text)
        {
            AddBytes(_encoding.GetBytes(text));
        }

        public void AddClippedText(string text, int maxWidth)
        {
            AddText(ClipText(text, maxWidth));
        }

        public void AddClippedPaddedLeftText(string text, int maxWidth)
        {
            AddText(PadLeftText(ClipText(text, maxWidth), maxWidth));
        }

        public void AddClippedPaddedRightText(string text, int maxWidth)
        {
            AddText(PadRightText(ClipText(text, maxWidth), maxWidth));
        }

        /// <summary>
        /// For GBK, width counts bytes, so a Chinese character counts as two columns and ASCII as
        /// one.
        /// </summary>
        private int GetTextWidth(string text)
        {
            if (_codepage == Codepage.Chinese_936)
            {
                return _encoding.GetBytes(text).Length;
            }

            return text.Length;
        }

        /// <summary>
        /// Clip text to maxWidth, considering buffer size for Chinese characters
        /// </summary>
        /// <param name="text"></param>
        /// <param name="maxWidth"></param>
        /// <returns></returns>
        public string ClipText(string text, int maxWidth)
        {
            // Removes one character at a time until the measured width fits; a negative maxWidth
            // would end in an exception on an empty string.
            while (GetTextWidth(text) > maxWidth)
            {
                text = text.Substring(0, text.Length - 1);
            }

            return text;
        }

        /// <summary>
        /// Pad text to width, considering buffer size for Chinese characters
        /// </summary>
        /// <param name="text"></param>
        /// <param name="width"></param>
        /// <returns></returns>
        public string PadLeftText(string text, int width)
        {
            // The padding is width minus the text width, e.g. width 10 and text width 7 give 3
            // spaces.
            int textWidth = GetTextWidth(text);

            if (textWidth < width)
            {
                text = new string(' ', width - textWidth) + text;
            }

            return text;
        }

        /// <summary>
        /// Pad text to width, considering buffer size for Chinese characters
        /// </summary>
        /// <param name="text"></param>
        /// <param name="width"></param>
        /// <returns></returns>
        public string PadRightText(string text, int width)
        {
            int textWidth = GetTextWidth(text);

            if (textWidth < width)
            {
                text += new string(' ', width - textWidth);
            }

            return text;
        }

        /// <summary>
        /// The newline comes before the text, so each line ends the previous one rather than
        /// itself.
        /// </summary>
        public void AddTextLine(string text)
        {
            AddText("\n" + text);
        }

        public void AddLineFeed()
        {
            AddText("\n");
        }

        /// <summary>
        /// The anchor points must not contain 0, because 0 ends the tab list.
        /// </summary>
        public void SetAnchorPoints(byte[] anchorPoints)
        {
            AddBytes(new byte[] { 27, 68 }); // command start
            AddBytes(anchorPoints);
            AddBytes(new byte[] { 0 }); // command end
        }

        public void AddHorizontalTab()
        {
            AddBytes(new byte[] { 9 });
        }

        public void SetCharacterSize(CharacterSize characterSize)
        {
            switch (characterSize)
            {
                case CharacterSize.Default:
                    AddBytes(CMD_CHARACTERSIZE_1H1W);
                    break;

                case CharacterSize.DoubleHeight:
                    AddBytes(CMD_CHARACTERSIZE_2H1W);
                    break;

                case CharacterSize.DoubleWidth:
                    AddBytes(CMD_CHARACTERSIZE_1H2W);
                    break;

                case CharacterSize.DoubleHeightDoubleWidth:
                    AddBytes(CMD_CHARACTERSIZE_2H2W);
                    break;

            }
        }

        public void SetUnderlineMode(UnderlineMode underlineMode)
        {
            switch (underlineMode)
            {
                case UnderlineMode.NoUnderline:
                    AddBytes(CMD_UNDERLINE_CANCEL);
                    break;

                case UnderlineMode.WeakUnderline:
                    AddBytes(CMD_UNDERLINE_MODE1);
                    break;

                case UnderlineMode.StrongUnderline:
                    AddBytes(CMD_UNDERLINE_MODE2);
                    break;
            }
        }

        public void SetFontType(FontType fontType)
        {
            switch (fontType)
            {
                case FontType.FontA:
                    AddBytes(CMD_SELECT_FONTA);
                    break;

                case FontType.FontB:
                    AddBytes(CMD_SELECT_FONTB);
                    break;
            }
        }

        /// <summary>
        /// 768 bits are two full rows of 384 dots.
        /// </summary>
        public void AddHorizontalLine()
        {
            BitArray bitArray = new BitArray(768);
            bitArray.SetAll(true);

            AddLineFeed();
            AddPicture(bitArray, 384, 2);
        }


        public enum QrCodeErrorCorrectionLevel
        {
            L = 0, M = 1, Q = 2, H = 3
        }

        public enum QrCodeScale
        {
            S = 2, M = 4, L = 8
        }

        /// <summary>
        /// Only the UTF-16 length is checked; non-ASCII characters become '?' in the payload. Text
        /// longer than 65535 characters throws in Convert.ToUInt16.
        /// </summary>
        public void AddQrCode(string text, QrCodeErrorCorrectionLevel level = QrCodeErrorCorrectionLevel.L, QrCodeScale qrScale = QrCodeScale.M)
        {
            if (text == null)
            {
                text = "";
            }

            byte function = 0;
            byte errorCorrectionLevel = (byte)level;
            byte scale = (byte)qrScale;
            ushort length = Convert.ToUInt16(text.Length);

            AddLineFeed();

            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter cmd = new BinaryWriter(ms))
                {
                    // Select mode
                    cmd.Write((byte)0x1b);
                    cmd.Write((byte)0x5a);
                    cmd.Write(function);
                    cmd.Write(errorCorrectionLevel);
                    cmd.Write(scale);

                    // Store data
                    cmd.Write((byte)(length & 0xFF));
                    cmd.Write((byte)(length >> 8));
                    cmd.Write(Encoding.ASCII.GetBytes(text));

                    AddBytes(ms.ToArray());
                }
            }
        }


        public void AddSportidentLogo(Context context)
        {
            BitmapFactory.Options o = new BitmapFactory.Options { InScaled = false };
            Bitmap bmp = BitmapFactory.DecodeResource(context.Resources, Resource.Drawable.sportident_logo, o);

            AddLineFeed();
            // Pixels with a luminance below 180 print as dots.
            AddPicture(GetDots(bmp, 180), bmp.Width, bmp.Height);
        }

        public void AddSportidentAppFooter()
        {
            SetFontType(FontType.FontB);
            AddText(AppManager.AppTitleWithAppAppended);
            SetFontType(FontType.FontA);
            AddLineFeed();
        }

        private byte GetCodepageCommandParam(Codepage codepage)
        {
            switch (codepage)
            {
                case Codepage.Latin2_1250:
                    return 72;

                case Codepage.Cyrillic_1251:
                    return 73;

                case Codepage.Latin1_1252:
                    return 16;

                case Codepage.Greek_1253:
                    return 90;

                case Codepage.Turkish_1254:
                    return 91;

                case Codepage.Hebrew_1255:
                    return 32;

                case Codepage.Arabic_1256:
                    return 92;

                case Codepage.Baltic_1257:
                    return 25;

                case Codepage.Vietnamese1258:
                    return 94;

                default:
                    return 16;
            }
        }

        /// <summary>
        /// Dots are stored row by row, index = y * width + x, with true meaning a black dot.
        /// </summary>
        private static BitArray GetDots(Bitmap bmp, int luminanceThreshold)
        {
            int N = bmp.Width * bmp.Height;
            BitArray dots = new BitArray(N);
            int index = 0;

            for (int y = 0; y < bmp.Height; y++)
            {
                for (int x = 0; x < bmp.Width; x++)
                {
                    Color clr = new Color(bmp.GetPixel(x, y));
                    // Weighted luminance, e.g. pure red gives 255 * 0.3 = 76, which is dark enough
                    // to print.
                    int luminance = (int)(clr.R * 0.3 + clr.G * 0.59 + clr.B * 0.11);
                    dots[index] = luminance < luminanceThreshold;
                    index++;
                }
            }

            return dots;
        }

        /// <summary>
        /// A pause comes first so the picture starts in a new segment, and each 24-dot band is
        /// flushed as its own segment.
        /// </summary>
        private void AddPicture(BitArray dots, int width, int height)
        {
            AddPause();

            // See the detailed description of the protocol in the TP76 manual, right after page 142
            int nLines = 24;

            // With a short image such as the 2-dot line, the line spacing equals the height, so no
            // blank gap follows it.
            if (height < nLines)
                nLines = height;

            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter cmd = new BinaryWriter(ms))
                {
                    // Command start
                    cmd.Write((byte)27);
                    cmd.Write((byte)0x33);  // '3' Set Line Spacing
                    cmd.Write((byte)nLines);    // Number of horizontal dot lines in one line of the band image.

                    int banddots = 0;
                    while (banddots < height)
                    {
                        // Send single band 
                        AddPictureStripe(cmd, dots, width, banddots);

                        // Advance to next band
                        banddots += 24;

                        // Complete band and flush buffer to queue
                        AddBytes(ms.ToArray());
                        ms.SetLength(0);
                    }

                    // Line spacing 30 dots - do not mess with printing time pauses and work only with this; otherwise it tends to hang
                    cmd.Write((byte)27);
                    cmd.Write((byte)0x32);  // '2'

                    AddBytes(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Each column sends 3 bytes, covering 24 vertical dots, with the most significant bit at
        /// the top. Dots beyond the image are sent as white.
        /// </summary>
        private void AddPictureStripe(BinaryWriter bw, BitArray dots, int width, int offset)
        {
            // Little-endian on Android, so [0] and [1] are the low and high bytes of the width.
            byte[] widthBytes = BitConverter.GetBytes(width);

            // Command start
            bw.Write((byte)27);
            bw.Write((byte)0x2a);   // '*'
            bw.Write((byte)33);     // 24 dots per px
            bw.Write(widthBytes[0]);
            bw.Write(widthBytes[1]);

            for (int x = 0; x < width; x++)
            {
                for (int k = 0; k < 3; k++)
                {
                    byte slice = 0;
                    for (int b = 0; b < 8; b++)
                    {
                        int y = (((offset / 8) + k) * 8) + b;
                        int i = (y * width) + x;
                        bool v = i < dots.Length ? dots[i] : false;
                        slice |= (byte)((v ? 1 : 0) << (7 - b));
                    }

                    bw.Write(slice);
                }
            }

            // BinaryWriter.Write(string) adds a length prefix byte before the newline.
            bw.Write("\n");
        }
    }
}
