/*
 * Turns an image of a formula into ranked LaTeX candidates printed as JSON. Recognize loads the
 * bitmap and takes regions either from an optional cell file or from ink gaps found by Enhance and
 * SplitBlocks. PrepareFrame then builds several 384×384 tensor views for each region. Two
 * encoder–decoder model folders decode those views greedily, under deadlines measured from one
 * shared stopwatch: the base-folder model may run on a thread-pool task while the mfr-1-5 model
 * runs on the calling thread, and they meet in WaitForPreviousModel before frame.Previous is read.
 * Each Frame collects both models' guesses, and Results sorts them by mean log-probability.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace FormulaPaste {
    internal static class RecognizeFormula {
        /// <summary>
        /// Side length in pixels of the square image that every view is scaled to before encoding.
        /// </summary>
        private const int Size = 384;
        /// <summary>
        /// Token id that ends decoding; the base-folder model also uses it as its start token.
        /// </summary>
        private const int EndToken = 2;
        /// <summary>
        /// Upper bound on decoding steps per prediction; a prediction that reaches it without
        /// ending returns null.
        /// </summary>
        private const int TokenLimit = 192;
        /// <summary>
        /// Largest number of regions that automatic splitting may yield before Recognize gives up;
        /// cell files are not held to it and may list up to 24.
        /// </summary>
        private const int MaxBlocks = 6;

        /// <summary>
        /// Decoded text with its mean per-token log-probability, so values closer to zero rank
        /// first.
        /// </summary>
        private sealed class Guess {
            internal string Text;
            internal double Confidence;
        }

        /// <summary>
        /// Per-region state: the input views and the guesses each model adds. The previous model's
        /// task writes Previous, while the calling thread writes Current and Clipped.
        /// </summary>
        private sealed class Frame {
            /// <summary>
            /// Set by Enhance when the ink starts with a short isolated horizontal bar; it makes
            /// every output pass through RestoreLeadingMinus.
            /// </summary>
            internal bool LeadingDash;
            /// <summary>
            /// Crop with a detached bottom fragment cut away, or null when WithoutBottomFragment
            /// finds none.
            /// </summary>
            internal DenseTensor<float> ClippedView;
            internal Guess Clipped;
            /// <summary>
            /// Yields two lists, current model first and previous model second, each best first,
            /// plus a one-element third list when the clipped crop was decoded.
            /// </summary>
            internal string[][] Results() {
                string[][] primary = new string[][] {
                    ByConfidence(Current, LeadingDash),
                    ByConfidence(Previous, LeadingDash)
                };
                return Clipped == null ? primary : new string[][] { primary[0], primary[1],
                    new string[]{ RestoreLeadingMinus(Clipped.Text, LeadingDash) } };
            }
            /// <summary>
            /// Views in PrepareFrame order: whole image first, then an optional padded crop, the
            /// enhanced crop, and an optional unprocessed crop.
            /// </summary>
            internal readonly List<DenseTensor<float>> Views = new List<DenseTensor<float>>();
            internal readonly List<Guess> Previous = new List<Guess>();
            internal readonly List<Guess> Current = new List<Guess>();
        }

        /// <summary>
        /// Carries the PredictFrames arguments so that Run can be handed to StartPreviousModel as a
        /// parameterless Action.
        /// </summary>
        private sealed class PreviousModelWork {
            internal string directory;
            internal int startToken;
            internal Frame[] frames;
            internal bool current;
            internal bool thorough;
            internal Stopwatch timer;
            internal int deadlineSeconds;
            internal void Run() {
                PredictFrames(directory, startToken, frames, current, thorough, timer, deadlineSeconds);
            }
        }

        /// <summary>
        /// Writes no byte-order mark, and invalid byte sequences throw DecoderFallbackException,
        /// which Predict turns into a missing guess.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Matches a leading \vdash or ⊢ after optional whitespace, dollar signs or braces,
        /// together with any spacing commands or tildes after it, but only when \frac, \dfrac or
        /// \tfrac comes next; the prefix group keeps what came before.
        /// </summary>
        private static readonly Regex LeadingTurnstile = new Regex(
            @"^(?<prefix>[\s${]*)(?:\\vdash(?![A-Za-z])|⊢)(?:\s|\\[,;:!> ]|~)*(?=\\[dt]?frac(?![A-Za-z]))",
            RegexOptions.Compiled);

        /// <summary>
        /// Task running the base-folder model alongside the current one; it stays null when
        /// CanRunModelsTogether is false and the work ran inline.
        /// </summary>
        private static Task previousModel;

        /// <summary>
        /// Expects the image path first and only --whole or --thorough after it. Prints one JSON
        /// value: the frame's list of lists for a single region, otherwise an object whose Blocks
        /// array holds one such value per region. Returns 0 on success, or 1 after writing a
        /// message to stderr.
        /// </summary>
        private static int Main(string[] args) {
            Console.OutputEncoding = Utf8;
            try {
                if (args.Length == 0 || args.Skip(1).Any(delegate(string option) {
                    return option != "--whole" && option != "--thorough";
                })) throw new ArgumentException("Укажите путь к изображению.");

                // Model folders are looked up relative to the parent of the executable's folder.
                string modelRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
                Frame[] frames = Recognize(modelRoot, args[0], args.Contains("--whole"),
                    args.Contains("--thorough"));
                string[][][] results = frames.Select(delegate(Frame frame) { return frame.Results(); }).ToArray();
                object answer = results.Length == 1 ? (object)results[0] : new { Blocks = results };
                Console.WriteLine(new JavaScriptSerializer().Serialize(answer));
                return 0;
            }
            catch (Exception exception) {
                // The innermost exception decides the message, so a load failure wrapped in
                // another exception is still recognised.
                Exception error = exception.GetBaseException();
                // These three types signal that the native runtime could not be loaded; the
                // message tells a missing onnxruntime.dll apart from one that exists but fails to
                // load.
                if (error is DllNotFoundException || error is EntryPointNotFoundException || error is BadImageFormatException) {
                    string libraryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "onnxruntime.dll");
                    Console.Error.WriteLine(File.Exists(libraryPath)
                        ? "Не удалось загрузить библиотеки распознавания из папки плагина. Переустановите плагин из полного ZIP."
                        : "Отсутствует onnxruntime.dll. Установите плагин из полного ZIP-архива.");
                } else Console.Error.WriteLine(error.Message);
                return 1;
            }
        }

        /// <summary>
        /// Splits the image into frames and runs both models, with deadlines counted from the start
        /// of this method. Throws when no frame got any text.
        /// </summary>
        private static Frame[] Recognize(string directory, string filename, bool whole, bool thorough) {
            var timer = Stopwatch.StartNew();
            Frame[] frames = null;
            using (var bitmap = new Bitmap(filename)) {
                // A cell file beside the image supplies the regions directly and skips automatic
                // splitting.
                List<Rectangle> blocks = GetCellLayout(filename, bitmap);
                if (blocks == null) {
                    // A null list tells Enhance not to split; an empty list collects the regions
                    // SplitBlocks finds.
                    blocks = whole ? null : new List<Rectangle>();
                    var prepared = PrepareFrame(bitmap, blocks);
                    // With fewer than two regions, the frame prepared from the full image is used.
                    // With two to six, that frame is discarded and each region is cropped below.
                    if (blocks == null || blocks.Count < 2) frames = new Frame[] { prepared };
                    else if (blocks.Count > MaxBlocks)
                        throw new FormatException("Найдено больше шести областей. Выделите часть снимка или отключите разделение.");
                }
                if (frames == null) {
                    // Adds six pixels of context around each region, clipped to the image so that
                    // Clone gets a rectangle inside the bitmap.
                    const int Margin = 6;
                    frames = new Frame[blocks.Count];
                    for (int index = 0; index < blocks.Count; index++) {
                        Rectangle crop = blocks[index];
                        crop.Inflate(Margin, Margin);
                        crop.Intersect(new Rectangle(Point.Empty, bitmap.Size));
                        using (var clone = bitmap.Clone(crop, PixelFormat.Format24bppRgb))
                            frames[index] = PrepareFrame(clone, null);
                    }
                }
            }
            bool batch = frames.Length > 1;
            // Seconds since the timer started after which each model starts no new work; for
            // example, a fast single-region run gives the base-folder model 13 s and the mfr-1-5
            // model 36 s.
            int batchedDeadline = thorough ? batch ? 34 : 33 : batch ? 24 : 13;
            int singleDeadline = thorough ? batch ? 82 : 70 : batch ? 58 : 36;
            // Starting the base-folder model first lets it overlap the mfr-1-5 model when both can
            // run together; it uses start token 2, while the other model uses 1.
            SchedulePreviousModel(directory, EndToken, frames, false, thorough, timer, batchedDeadline);
            PredictFrames(Path.Combine(directory, "mfr-1-5"), 1, frames, true, thorough, timer, singleDeadline);
            // Waits for the task before the frames are read, rethrowing any exception it raised.
            WaitForPreviousModel(true);
            if (frames.All(delegate(Frame frame) { return frame.Current.Count == 0 && frame.Previous.Count == 0 && frame.Clipped == null; }))
                throw new InvalidOperationException("Формула не распознана целиком. Попробуйте более плотный и чёткий кадр.");
            return frames;
        }

        /// <summary>
        /// Builds the model inputs for one region. When Enhance split the image into several
        /// blocks, the frame comes back without views, and only the block list matters to the
        /// caller. When Enhance finds too little contrast or ink, only the whole-image view is
        /// added.
        /// </summary>
        private static Frame PrepareFrame(Bitmap image, List<Rectangle> blocks) {
            var frame = new Frame();
            Rectangle clipped;
            Rectangle clippedCrop;
            using (var enhanced = Enhance(image, out clipped, out clippedCrop, out frame.LeadingDash, blocks)) {
                if (blocks != null && blocks.Count > 1) return frame;
                frame.Views.Add(Pixels(image, new Rectangle(Point.Empty, image.Size), 0));
                if (enhanced == null) return frame;
                // Crops narrower than 3:2 get a copy padded with white, so the square resize
                // stretches them less horizontally.
                if (clipped.Width < clipped.Height * 1.5)
                    frame.Views.Add(BalancedPixels(image, clipped));
                // Contrast-stretched crop with a 9-pixel white border inside the 384 square.
                frame.Views.Add(Pixels(enhanced, clipped, 9));
                // The unprocessed crop is added only when it trims more than 8% of the image area;
                // long arithmetic keeps large images from overflowing int.
                if ((long)clipped.Width * clipped.Height < (long)image.Width * image.Height * 0.92)
                    frame.Views.Add(Pixels(image, clipped, 9));
                if (!clippedCrop.IsEmpty) frame.ClippedView = Pixels(enhanced, clippedCrop, 9);
            }
            return frame;
        }

        /// <summary>
        /// The sort is stable, so guesses with equal confidence keep the order in which they were
        /// added.
        /// </summary>
        private static string[] ByConfidence(List<Guess> guesses, bool leadingDash) {
            return guesses.OrderByDescending(delegate(Guess guess) { return guess.Confidence; })
                .Select(delegate(Guess guess) { return RestoreLeadingMinus(guess.Text, leadingDash); }).ToArray();
        }

        /// <summary>
        /// Replaces at most one leading turnstile with a minus sign and keeps the matched prefix;
        /// for example, \vdash\,\frac{1}{2} becomes -\frac{1}{2}.
        /// </summary>
        private static string RestoreLeadingMinus(string value, bool leadingDash) {
            return !leadingDash ? value : LeadingTurnstile.Replace(value, "${prefix}-", 1);
        }

        /// <summary>
        /// Runs one model over every frame in two passes: first one guess per frame from its
        /// primary view, then extra views as time allows. Each pass stops starting new frames once
        /// deadlineSeconds have elapsed, and Predict stops mid-decoding at the same deadline. With
        /// current false the guesses go to Previous; otherwise they go to Current and Clipped.
        /// </summary>
        private static void PredictFrames(string directory, int startToken, Frame[] frames, bool current, bool thorough, Stopwatch timer, int deadlineSeconds) {
            Dictionary<long, string> vocabulary = Vocabulary(Path.Combine(directory, "tokenizer.json"));
            using (var options = new SessionOptions()) {
                // Threads are halved when both models run at once, so the two share the cores.
                options.IntraOpNumThreads = OcrThreadsPerModel();
                options.InterOpNumThreads = 1;
                options.LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR;
                using (var encoder = new InferenceSession(Path.Combine(directory, "encoder.onnx"), options))
                using (var decoder = new InferenceSession(Path.Combine(directory, "decoder.onnx"), options)) {
                    foreach (Frame frame in frames) {
                        if (timer.Elapsed.TotalSeconds >= deadlineSeconds) break;
                        // The primary view is the last view in a batch with several views, and
                        // index 0, the whole region, otherwise.
                        int cropIndex = frames.Length > 1 && frame.Views.Count > 1 ? frame.Views.Count - 1 : 0;
                        AddGuess(current ? frame.Current : frame.Previous,
                            Predict(encoder, decoder, frame.Views[cropIndex], vocabulary, startToken, timer, deadlineSeconds));
                    }

                    foreach (Frame frame in frames) {
                        if (timer.Elapsed.TotalSeconds >= deadlineSeconds) break;
                        // In fast mode the clipped crop is decoded before the extra views, so it
                        // gets time even if those run out; thorough mode leaves it until the end.
                        if (current && !thorough && frame.ClippedView != null)
                            frame.Clipped = Predict(encoder, decoder, frame.ClippedView, vocabulary, startToken, timer, deadlineSeconds);
                        List<Guess> guesses = current ? frame.Current : frame.Previous;
                        int cropIndex = frames.Length > 1 && frame.Views.Count > 1 ? frame.Views.Count - 1 : 0;
                        // Fast mode adds views only when NeedsAlternative asks for them. The
                        // current model first waits for the other task, so frame.Previous is
                        // complete before it is compared.
                        if (!thorough) {
                            WaitForPreviousModel(current);
                            if (!NeedsAlternative(frame, guesses, current, frames.Length > 1)) continue;
                        }
                        // Fast mode tries one more view; thorough mode tries every view except the
                        // primary one.
                        int allowed = thorough ? frame.Views.Count - 1 : 1;
                        for (int index = 0; index < frame.Views.Count && allowed > 0
                            && timer.Elapsed.TotalSeconds < deadlineSeconds; index++) {
                            if (index == cropIndex) continue;
                            AddGuess(guesses, Predict(encoder, decoder, frame.Views[index], vocabulary, startToken, timer, deadlineSeconds));
                            allowed--;
                        }
                        if (current && thorough && frame.ClippedView != null
                            && timer.Elapsed.TotalSeconds < deadlineSeconds)
                            frame.Clipped = Predict(encoder, decoder, frame.ClippedView, vocabulary, startToken, timer, deadlineSeconds);
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether fast mode decodes one more view. An empty list always asks for one,
        /// while in a batch or for the previous model one guess is enough. For a single region, the
        /// current model asks again when the previous model has nothing or when its earliest guess
        /// differs from the current one after all whitespace is removed; for example, x^{2} and x^
        /// {2} agree.
        /// </summary>
        private static bool NeedsAlternative(Frame frame, List<Guess> guesses, bool current, bool batch) {
            if (guesses.Count == 0) return true;
            if (batch || !current) return false;
            if (frame.Previous.Count == 0) return true;
            string a = Regex.Replace(frame.Previous[0].Text, @"\s+", ""), b = Regex.Replace(guesses[0].Text, @"\s+", "");
            return a != b;
        }

        /// <summary>
        /// Null results and blank text are dropped, so an empty list means no usable guess.
        /// </summary>
        private static void AddGuess(List<Guess> guesses, Guess guess) {
            if (guess != null && !string.IsNullOrWhiteSpace(guess.Text)) guesses.Add(guess);
        }

        /// <summary>
        /// Greedy decoding of one view, with the decoder re-run on the whole token list at every
        /// step. Returns null when the first chosen token ends the sequence, when TokenLimit or the
        /// deadline comes first, or when the bytes are not valid UTF-8. An unknown token id throws
        /// FormatException from Decode.
        /// </summary>
        private static Guess Predict(InferenceSession encoder, InferenceSession decoder,
            DenseTensor<float> pixels, Dictionary<long, string> vocabulary, int startToken, Stopwatch timer, int deadlineSeconds) {
            var encoded = encoder.Run(new[] { NamedOnnxValue.CreateFromTensor("pixel_values", pixels) });
            try {
                // The encoder outputs stay valid until the finally block disposes them, so inputs
                // is used only inside this try.
                var inputs = BindImageAttention(encoded);
                var tokens = new List<long> { startToken };
                double score = 0;
                for (int step = 0; step < TokenLimit && timer.Elapsed.TotalSeconds < deadlineSeconds; step++) {
                    var input = new DenseTensor<long>(tokens.ToArray(), new[] { 1, tokens.Count });
                    using (var outputs = decoder.Run(SetDecoderTokens(inputs, input))) {
                        var logits = outputs.First().AsTensor<float>();
                        int width = (int)logits.Length;
                        // Candidates are the end token and ids 5 and up, so ids 0, 1, 3 and 4 are
                        // never chosen. Ties keep the lower id, and the end token wins over equal
                        // values.
                        int next = EndToken;
                        float max = logits.GetValue(next);
                        for (int index = 5; index < width; index++) {
                            float value = logits.GetValue(index);
                            if (value > max) { next = index; max = value; }
                        }
                        // Log-sum-exp over the same candidates, shifted by max so that no
                        // exponential exceeds 1. Subtracting its log adds the chosen token's
                        // log-probability, which is at most 0.
                        double normalizer = Math.Exp(logits.GetValue(EndToken) - max);
                        for (int index = 5; index < width; index++)
                            normalizer += Math.Exp(logits.GetValue(index) - max);
                        score -= Math.Log(normalizer);
                        if (next == EndToken) {
                            if (step == 0) return null;
                            // Confidence divides by tokens.Count, which includes the start token
                            // and so equals the number of scored steps; for example, start plus 3
                            // tokens and then the end token gives 4 steps divided by 4.
                            try { return new Guess { Text = Decode(vocabulary, tokens), Confidence = score / tokens.Count }; }
                            catch (DecoderFallbackException) { return null; }
                        }
                        tokens.Add(next);
                    }
                }
            } finally {
                if (encoded != null) encoded.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Turns a region into dark ink on white and measures its ink. Returns null when contrast
        /// is below 12 grey levels, when ink spans only one row or column, or when splitting found
        /// several blocks. Throws when every pixel has the same grey value. The out values give the
        /// padded ink box, an optional crop without a bottom fragment, and the leading-dash flag; a
        /// non-null blocks list receives the regions found.
        /// </summary>
        private static Bitmap Enhance(Bitmap source, out Rectangle bounds, out Rectangle clippedCrop,
            out bool leadingDash, List<Rectangle> blocks) {
            bounds = new Rectangle(Point.Empty, source.Size);
            clippedCrop = Rectangle.Empty;
            leadingDash = false;
            var gray = new byte[source.Width * source.Height];
            int[] histogram = new int[256];
            // Drawing onto a white 24-bit canvas turns transparent areas white and gives LockBits
            // a known byte layout.
            using (var clean = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb)) {
                using (var graphics = Graphics.FromImage(clean)) {
                    graphics.Clear(Color.White);
                    DrawAtPoint(graphics, source, Point.Empty);
                }
                var data = clean.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try {
                    var row = new byte[source.Width * 3];
                    for (int y = 0; y < source.Height; y++) {
                        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                        for (int x = 0; x < source.Width; x++) {
                            // Integer luma with weights summing to 256, plus 128 for rounding;
                            // bytes are stored blue, green, red. For example, pure red gives
                            // (77·255+128)>>8 = 77.
                            int value = (29 * row[x * 3] + 150 * row[x * 3 + 1] + 77 * row[x * 3 + 2] + 128) >> 8;
                            gray[y * source.Width + x] = (byte)value;
                            histogram[value]++;
                        }
                    }
                } finally { clean.UnlockBits(data); }
            }
            if (histogram.Max() == gray.Length)
                throw new FormatException("В выбранной области нет видимых символов. Выделите формулу на изображении.");
            // A median below 112 means a dark background, so the grey values and the histogram are
            // flipped to make ink the low values.
            bool inverted = Quantile(histogram, gray.Length / 2) < 112;
            if (inverted) {
                Array.Reverse(histogram);
                for (int index = 0; index < gray.Length; index++) gray[index] = (byte)(255 - gray[index]);
            }
            int background = Quantile(histogram, gray.Length / 2);
            // The ink level is the grey value at about the darkest 0.2% of pixels, with a rank of
            // at least 1. For example, background 240 and ink 20 give contrast 220 and threshold
            // 240−44 = 196.
            int ink = Quantile(histogram, Math.Max(1, gray.Length / 500));
            int contrast = background - ink;
            if (contrast < 12) return null;
            int threshold = background - Math.Max(12, contrast / 5);
            var rowInk = new int[source.Height];
            var columnInk = new int[source.Width];
            var inkMask = blocks == null ? null : new bool[gray.Length];
            int inkPixels = 0;
            int left = source.Width, right = -1, top = source.Height, bottom = -1;
            for (int y = 0; y < source.Height; y++) {
                for (int x = 0; x < source.Width; x++) {
                    int index = y * source.Width + x;
                    if (gray[index] >= threshold) continue;
                    // Drop single-pixel JPEG speckles before measuring the formula’s margins.
                    if (x <= 0 || gray[index - 1] < threshold || x + 1 >= source.Width || gray[index + 1] < threshold
                        || y <= 0 || gray[index - source.Width] < threshold
                        || y + 1 >= source.Height || gray[index + source.Width] < threshold) {
                        // An ink pixel counts when it touches the image edge or has at least one
                        // dark 4-neighbour; isolated interior pixels are left out of the box, row
                        // and column counts.
                        rowInk[y]++;
                        columnInk[x]++;
                        if (inkMask != null) inkMask[index] = true;
                        inkPixels++;
                        left = Math.Min(left, x);
                        right = Math.Max(right, x);
                        top = Math.Min(top, y);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }
            // Ink must span at least two columns and two rows.
            if (right <= left || bottom <= top) return null;
            // Right and bottom edges are exclusive, so detected covers every counted pixel.
            var detected = Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
            if (blocks != null) {
                SplitBlocks(detected, inkMask, source.Width, blocks);
                if (blocks.Count > 1) return null;
            }
            leadingDash = HasLeadingDash(gray, source.Width, threshold, columnInk, detected);
            // Padding is 5% of the ink height, at least 2 pixels.
            int margin = Math.Max(2, (bottom - top + 1) / 20);
            bounds = Rectangle.Intersect(bounds, Rectangle.FromLTRB(left - margin, top - margin, right + margin + 1, bottom + margin + 1));
            clippedCrop = WithoutBottomFragment(bounds, rowInk, inkPixels, top, bottom, margin);
            // The contrast stretch maps high and darker to black, and low and lighter to white.
            // low−high is at least 10 whenever contrast is 12 or more, so the divisor is positive.
            // For example, with background 240 and ink 20, high is 38, low is 222, and grey 130
            // becomes 127.
            int low = background - contrast / 12, high = ink + contrast / 12;
            var result = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            var output = result.LockBits(new Rectangle(Point.Empty, result.Size), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try {
                var rgb = new byte[source.Width * 3];
                for (int y = 0; y < source.Height; y++) {
                    for (int x = 0; x < source.Width; x++) {
                        int value = (gray[y * source.Width + x] - high) * 255 / (low - high);
                        rgb[x * 3] = rgb[x * 3 + 1] = rgb[x * 3 + 2] = (byte)Math.Max(0, Math.Min(255, value));
                    }
                    Marshal.Copy(rgb, 0, IntPtr.Add(output.Scan0, y * output.Stride), rgb.Length);
                }
            } finally { result.UnlockBits(output); }
            return result;
        }

        /// <summary>
        /// Recursive cut over the ink mask. It tightens area to its ink, then splits at the widest
        /// qualifying row gap, or failing that at a column gap, and adds the area as a block when
        /// neither exists. Once the list holds more than MaxBlocks entries, later calls return at
        /// once.
        /// </summary>
        private static void SplitBlocks(Rectangle area, bool[] ink, int stride, List<Rectangle> blocks) {
            if (blocks.Count > MaxBlocks) return;
            int[] rows = new int[area.Height], columns = new int[area.Width];
            for (int row = 0; row < area.Height; row++)
                for (int col = 0; col < area.Width; col++)
                    if (ink[(area.Top + row) * stride + area.Left + col]) { rows[row]++; columns[col]++; }
            int first = Array.FindIndex(rows, delegate(int count) { return count > 0; });
            int end = Array.FindLastIndex(rows, delegate(int count) { return count > 0; }) + 1;
            int left = Array.FindIndex(columns, delegate(int count) { return count > 0; });
            int right = Array.FindLastIndex(columns, delegate(int count) { return count > 0; }) + 1;
            if (first < 0 || left < 0) return;
            // Row gaps need at least 9 blank rows and 16 rows of content on each side.
            int gutter = FindGutter(rows, first, end, 16, 9, true);
            if (gutter >= 0) {
                SplitBlocks(Rectangle.FromLTRB(area.Left + left, area.Top + first, area.Left + right, area.Top + gutter), ink, stride, blocks);
                SplitBlocks(Rectangle.FromLTRB(area.Left + left, area.Top + gutter, area.Left + right, area.Top + end), ink, stride, blocks);
                return;
            }
            int height = end - first;
            // Column gaps scale with the ink height: they must be at least max(20, 5/4 of it)
            // wide, with max(18, height) columns on each side, so narrower spaces within a line do
            // not qualify.
            gutter = FindGutter(columns, left, right, Math.Max(18, height), Math.Max(20, height * 5 / 4), false);
            if (gutter >= 0) {
                SplitBlocks(Rectangle.FromLTRB(area.Left + left, area.Top + first, area.Left + gutter, area.Top + end), ink, stride, blocks);
                SplitBlocks(Rectangle.FromLTRB(area.Left + gutter, area.Top + first, area.Left + right, area.Top + end), ink, stride, blocks);
                return;
            }
            blocks.Add(Rectangle.FromLTRB(area.Left + left, area.Top + first, area.Left + right, area.Top + end));
        }

        /// <summary>
        /// Returns the middle of the widest blank run in projection[first..end) that leaves at
        /// least minPart on both sides and at least 1/12 of all ink on the smaller side, or -1. For
        /// rows, the gap must also be at least half the smaller side. For example, ink rows 0–39
        /// and 60–99 give a 20-row gap with sides of 40 and 40, so the cut falls at row 50.
        /// </summary>
        private static int FindGutter(int[] projection, int first, int end, int minPart, int minGap, bool betweenRows) {
            // bestGap starts at minGap−1, so only runs of at least minGap pass the gap <= bestGap
            // test; ties keep the earlier run.
            int best = -1, bestGap = minGap - 1, prefix = 0;
            int total = projection.Sum();
            for (int index = first; index < end; ) {
                if (projection[index] != 0) { prefix += projection[index++]; continue; }
                int start = index;
                while (index < end && projection[index] == 0) index++;
                int gap = index - start, lower = Math.Min(start - first, end - index);
                if (gap <= bestGap || lower < minPart || Math.Min(prefix, total - prefix) * 12L < total) continue;
                if (betweenRows && gap * 2 < lower) continue;
                bestGap = gap;
                best = start + gap / 2;
            }
            return best;
        }

        /// <summary>
        /// Looks for a thin strip of ink at the bottom, set apart by blank rows, and returns bounds
        /// with the bottom moved above it. Returns Rectangle.Empty unless the strip is at most a
        /// ninth of the ink height, holds under 1/16 of the ink, and sits below a blank gap of at
        /// least max(4, height/12) rows, and unless at least two thirds of the height stays above.
        /// For example, with height 90 and top 0, ink rows 85–89 and blank rows 75–84 give a gap of
        /// 10 ≥ 7, so the crop ends at 74+padding+1.
        /// </summary>
        private static Rectangle WithoutBottomFragment(Rectangle bounds, int[] inkByRow, int totalInk, int top, int bottom, int padding) {
            int height = bottom - top + 1, scan = height / 9, removedBottom = bottom, removed = 0;
            while (removedBottom > top && inkByRow[removedBottom] > 0 && bottom - removedBottom < scan)
                removed += inkByRow[removedBottom--];
            if (inkByRow[removedBottom] != 0 || removed * 16L >= totalInk) return Rectangle.Empty;
            int inkBottom = removedBottom;
            while (removedBottom > top && inkByRow[removedBottom] == 0) removedBottom--;
            if (inkBottom - removedBottom < Math.Max(4, height / 12) || removedBottom - top < height * 2 / 3)
                return Rectangle.Empty;
            return Rectangle.FromLTRB(bounds.Left, bounds.Top, bounds.Right, removedBottom + padding + 1);
        }

        /// <summary>
        /// Detects a leading bar. The first run of inked columns must be between 4 pixels and a
        /// quarter of the ink width wide, followed by at least max(2, width/4) blank columns. Its
        /// dark pixels, counted against threshold without the speckle filter, must lie in
        /// consecutive rows, be at least 2.5 times as wide as tall, fill three quarters of their
        /// box, and have a vertical centre strictly between one fifth and four fifths of the ink
        /// height.
        /// </summary>
        private static bool HasLeadingDash(byte[] gray, int stride, int threshold, int[] inkByColumn, Rectangle ink) {
            int left = ink.Left;
            while (left < ink.Right && inkByColumn[left] > 0) left++;
            int width = left - ink.Left;
            if (width < 4 || width > ink.Width / 4) return false;
            int next = left;
            while (next < ink.Right && inkByColumn[next] == 0) next++;
            if (next - left < Math.Max(2, width / 4)) return false;
            int top = ink.Bottom, last = -1, rows = 0, count = 0;
            for (int y = ink.Top; y < ink.Bottom; y++) {
                int row = 0;
                for (int x = ink.Left; x < left; x++) if (gray[y * stride + x] < threshold) row++;
                if (row == 0) continue;
                top = Math.Min(top, y);
                last = y;
                rows++;
                count += row;
            }
            int height = last - top + 1;
            if (height < 1 || height != rows || width * 2 < height * 5 || count * 4 < width * height * 3) return false;
            int center = (top + last) / 2 - ink.Top;
            return center * 5 > ink.Height && center * 5 < ink.Height * 4;
        }

        /// <summary>
        /// Smallest grey value whose cumulative count exceeds rank, so rank N/2 gives the median;
        /// it returns 255 only when rank is not below the total.
        /// </summary>
        private static int Quantile(int[] histogram, int rank) {
            int seen = 0;
            for (int value = 0; value < histogram.Length; value++) {
                seen += histogram[value];
                if (seen > rank) return value;
            }
            return 255;
        }

        /// <summary>
        /// Pads a narrow crop with white on both sides to a 3:2 width; for example, 60×80 becomes
        /// 120×80 with the crop at x 30.
        /// </summary>
        private static DenseTensor<float> BalancedPixels(Bitmap source, Rectangle bounds) {
            int width = Math.Max(bounds.Width, bounds.Height * 3 / 2);
            using (var balanced = new Bitmap(width, bounds.Height, PixelFormat.Format24bppRgb)) {
                using (var original = source.Clone(bounds, PixelFormat.Format24bppRgb))
                using (var graphics = Graphics.FromImage(balanced)) {
                    graphics.Clear(Color.White);
                    DrawAt(graphics, original, (width - bounds.Width) / 2, 0);
                }
                return Pixels(balanced, new Rectangle(Point.Empty, balanced.Size), 0);
            }
        }

        /// <summary>
        /// Scales the bounds of source into the square, inset by margin on each side, stretching it
        /// to fill whatever its aspect ratio. Packs the result as a [1,3,384,384] tensor in red,
        /// green and blue planes, with values mapped from 0..255 to −1..1.
        /// </summary>
        private static DenseTensor<float> Pixels(Image source, Rectangle bounds, int margin) {
            using (var trimmed = new Bitmap(Size, Size, PixelFormat.Format24bppRgb)) {
                using (var graphics = Graphics.FromImage(trimmed)) {
                    graphics.Clear(Color.White);
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, new Rectangle(margin, margin, Size - 2 * margin, Size - 2 * margin),
                        bounds, GraphicsUnit.Pixel);
                }
                var data = trimmed.LockBits(new Rectangle(0, 0, Size, Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try {
                    int plane = Size * Size;
                    var tensor = new float[3 * plane];
                    var row = new byte[Size * 3];
                    for (int y = 0; y < Size; y++) {
                        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                        for (int x = 0; x < Size; x++) {
                            int index = y * Size + x;
                            // Bytes are blue, green, red in memory, so offset 2 goes to the first
                            // plane, red.
                            tensor[index] = row[x * 3 + 2] / 127.5f - 1;
                            tensor[plane + index] = row[x * 3 + 1] / 127.5f - 1;
                            tensor[2 * plane + index] = row[x * 3] / 127.5f - 1;
                        }
                    }
                    return new DenseTensor<float>(tensor, new[] { 1, 3, Size, Size });
                } finally { trimmed.UnlockBits(data); }
            }
        }

        /// <summary>
        /// Reads model.vocab from tokenizer.json and inverts it into id → token text; duplicate ids
        /// make ToDictionary throw.
        /// </summary>
        private static Dictionary<long, string> Vocabulary(string tokenizer) {
            var reader = new JavaScriptSerializer();
            var root = reader.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(tokenizer, Encoding.UTF8));
            var model = (Dictionary<string, object>)root["model"];
            var vocabulary = (Dictionary<string, object>)model["vocab"];
            return vocabulary.ToDictionary(delegate(KeyValuePair<string, object> pair) {
                return Convert.ToInt64(pair.Value);
            }, delegate(KeyValuePair<string, object> pair) { return pair.Key; });
        }

        /// <summary>
        /// Maps each token character back to one byte and decodes the bytes as strict UTF-8.
        /// Characters for bytes 33–126, 161–172 and 174–255 stand for themselves. The other 68
        /// bytes take characters 256 upward in byte order, so byte 0 is char 256 and a space is
        /// char 288. A character outside this table throws KeyNotFoundException.
        /// </summary>
        private static string Decode(Dictionary<long, string> byId, IEnumerable<long> tokens) {
            var byteOf = new Dictionary<char, byte>();
            int extra = 256;
            for (int value = 0; value < 256; value++) {
                bool printable = (value >= 33 && value <= 126) || (value >= 161 && value <= 172) || value >= 174;
                byteOf.Add((char)(printable ? value : extra++), (byte)value);
            }
            var bytes = new List<byte>();
            foreach (long id in tokens) {
                if (id < 5) continue; // Ids below 5 are special tokens, not formula text.
                string piece;
                if (!byId.TryGetValue(id, out piece)) throw new FormatException("Модель вернула неизвестный символ.");
                foreach (char letter in piece) bytes.Add(byteOf[letter]);
            }
            return Utf8.GetString(bytes.ToArray()).Trim();
        }

        /// <summary>
        /// Slot 0 is left empty for input_ids, which SetDecoderTokens fills before each decoder
        /// run; the other slots pass every encoder output under its own name.
        /// </summary>
        private static NamedOnnxValue[] BindImageAttention(IDisposableReadOnlyCollection<DisposableNamedOnnxValue> encoded) {
            var inputs = new NamedOnnxValue[encoded.Count + 1];
            int index = 1;
            foreach (var output in encoded)
                inputs[index++] = NamedOnnxValue.CreateFromTensor(output.Name, output.AsTensor<float>());
            return inputs;
        }

        /// <summary>
        /// Overwrites slot 0 in place, so the same array is reused across decoding steps.
        /// </summary>
        private static NamedOnnxValue[] SetDecoderTokens(NamedOnnxValue[] inputs, Tensor<long> tokens) {
            inputs[0] = NamedOnnxValue.CreateFromTensor("input_ids", tokens);
            return inputs;
        }

        /// <summary>
        /// Both models run in parallel only in a 64-bit process with four or more logical
        /// processors.
        /// </summary>
        private static bool CanRunModelsTogether() {
            return Environment.Is64BitProcess && Environment.ProcessorCount >= 4;
        }

        /// <summary>
        /// At most four threads per model; for example, 6 cores with parallel models give 3 each,
        /// and 2 cores give 2.
        /// </summary>
        private static int OcrThreadsPerModel() {
            int cores = Environment.ProcessorCount;
            return Math.Min(4, CanRunModelsTogether() ? cores / 2 : cores);
        }

        /// <summary>
        /// When the models cannot run together, the work runs to completion here, before the
        /// mfr-1-5 model starts, and previousModel stays null.
        /// </summary>
        private static void StartPreviousModel(Action work) {
            if (CanRunModelsTogether()) previousModel = Task.Run(work);
            else work();
        }

        /// <summary>
        /// Only the current model waits. The previous model's own PredictFrames calls pass false,
        /// so they never block on their own task. GetResult rethrows the task's exception directly.
        /// </summary>
        private static void WaitForPreviousModel(bool current) {
            if (current && previousModel != null) previousModel.GetAwaiter().GetResult();
        }

        private static void SchedulePreviousModel(string directory, int startToken, Frame[] frames, bool current, bool thorough, Stopwatch timer, int deadlineSeconds) {
            StartPreviousModel(new PreviousModelWork {
                directory = directory, startToken = startToken, frames = frames, current = current,
                thorough = thorough, timer = timer, deadlineSeconds = deadlineSeconds
            }.Run);
        }

        /// <summary>
        /// Reads regions from the image path plus .cells. The file must be at most 4096 bytes with
        /// 2 to 24 lines, each "x,y,width,height" as plain non-negative integers with a positive
        /// size and lying wholly inside the bitmap; for example, 10,20,100,40 needs at least
        /// 110×60. Any other line, including a blank one, throws FormatException; a missing file
        /// returns null.
        /// </summary>
        private static List<Rectangle> GetCellLayout(string image, Bitmap bitmap) {
            string path = image + ".cells";
            if (!new FileInfo(path).Exists) return null;
            if (new FileInfo(path).Length > 4096)
                throw new FormatException("Invalid OCR table layout.");
            string[] lines = File.ReadAllLines(path);
            if (lines.Length < 2 || lines.Length > 24)
                throw new FormatException("Invalid OCR table dimensions.");
            var result = new List<Rectangle>(lines.Length);
            foreach (string line in lines) {
                string[] values = line.Split(',');
                int x, y, width, height;
                if (values.Length != 4
                    || !int.TryParse(values[0], NumberStyles.None, CultureInfo.InvariantCulture, out x)
                    || !int.TryParse(values[1], NumberStyles.None, CultureInfo.InvariantCulture, out y)
                    || !int.TryParse(values[2], NumberStyles.None, CultureInfo.InvariantCulture, out width)
                    || !int.TryParse(values[3], NumberStyles.None, CultureInfo.InvariantCulture, out height)
                    || width <= 0 || height <= 0 || x > bitmap.Width - width || y > bitmap.Height - height)
                    throw new FormatException("Invalid OCR table cell.");
                result.Add(new Rectangle(x, y, width, height));
            }
            return result;
        }

        internal static void DrawAtPoint(Graphics graphics, Image source, Point origin) {
            DrawAt(graphics, source, origin.X, origin.Y);
        }

        /// <summary>
        /// Giving both rectangles in pixels draws the image one-to-one, whatever its stored
        /// resolution.
        /// </summary>
        internal static void DrawAt(Graphics graphics, Image source, int x, int y) {
            Rectangle destination = new Rectangle(x, y, source.Width, source.Height);
            Rectangle from = new Rectangle(Point.Empty, source.Size);
            graphics.DrawImage(source, destination, from, GraphicsUnit.Pixel);
        }
    }
}
