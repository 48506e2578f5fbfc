// Tests of the plug-in's own reading of pasted, typed and recognized math (Formula, FormulaInput).
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FormulaPaste;
using SMath.Manager;

/// <summary>
/// Each public static method is one test that Runner finds by reflection; a failed Assert throws,
/// so later checks in the same test are skipped.
/// </summary>
public static class FormulaTests
{
    /// <summary>
    /// Lists the terms in stored order, and gives each term with ArgsCount above zero a "/n"
    /// suffix; "a+b" thus gives "a b +/2", and "=" shows as "≡/2".
    /// </summary>
    static string Postfix(Formula formula) => string.Join(" ", formula.Terms.Select(term => term.Text + (term.ArgsCount > 0 ? "/" + term.ArgsCount : "")));

    /// <summary>
    /// Formulas are joined by " | ", so two input lines or aligned rows show as two segments; comma
    /// true makes "2,5" read as 2.5.
    /// </summary>
    static string Read(string text, bool comma = false) => string.Join(" | ", Formula.Read(text, comma).Select(Postfix));

    public static void PastesMathMl()
    {
        var rows = Read("<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mi>x</mi><mo>=</mo><mfrac><mn>1</mn><msqrt><mi>y</mi></msqrt></mfrac><mo>+</mo><msup><mi>z</mi><mn>2</mn></msup></math>");
        Assert.Equal("x 1 y sqrt/1 //2 z 2 ^/2 +/2 ≡/2", rows);
    }

    public static void MathMlTableBecomesMatrixAndSystem()
    {
        // A matrix lists its elements row by row, then its row and column counts, so 2 × 2 gives 4
        // + 2 = 6 arguments to mat; the system gives its two equations plus two numbers, four
        // arguments to sys.
        Assert.Equal("1 2 3 4 2 2 mat/6", Read("<math><mo>(</mo><mtable><mtr><mtd><mn>1</mn></mtd><mtd><mn>2</mn></mtd></mtr><mtr><mtd><mn>3</mn></mtd><mtd><mn>4</mn></mtd></mtr></mtable><mo>)</mo></math>"));
        Assert.Equal("x 1 ≡/2 y 2 ≡/2 2 1 sys/4", Read("<math><mo>{</mo><mtable><mtr><mtd><mi>x</mi><mo>=</mo><mn>1</mn></mtd></mtr><mtr><mtd><mi>y</mi><mo>=</mo><mn>2</mn></mtd></mtr></mtable></math>"));
    }

    public static void PastesTex()
    {
        Assert.Equal("α x sin/1 2 ^/2 *", Read(@"$\alpha\sin^2 x$").Replace("*/2", "*"));
        Assert.Equal("1 2 3 4 2 2 mat/6 det/1", Read(@"\begin{vmatrix} 1 & 2 \\ 3 & 4 \end{vmatrix}"));
        Assert.Equal("a 1 ≡/2 | b 2 ≡/2", Read(@"\begin{aligned} a &= 1 \\ b &= 2 \end{aligned}"), "aligned rows");
    }

    public static void PastesPlainTextWithEvaluation()
    {
        // With comma true, "2,5" is 2.5 and ";" separates the two arguments of f; the exponent -1
        // becomes 1 under a one-argument minus, and the trailing "=" adds no term.
        var formulas = Formula.Read("2,5*x^-1 + f(a;b) =", true);
        Assert.Equal("2.5 x 1 -/1 ^/2 */2 a b f/2 +/2", Postfix(formulas.Single()));
        Assert.True(formulas[0].Evaluate, "a trailing = asks for evaluation");
        Assert.Equal("-/1", Read("-(a+b)").Split(' ').Last(), "unary minus");
        Assert.Equal("3 'kW */2", Read("3*'kW"));
        Assert.Equal("x 1 ≡/2 | y 2 ≡/2", Read("x = 1\ny = 2"), "lines");
        Assert.Equal("1 2 3 4 2 2 mat/6", Read("[[1,2],[3,4]]"));
    }

    public static void ErrorQuotesItsToken()
    {
        // Without the comma flag, "," is not read as a decimal mark, and the message names the
        // offending token between « and ».
        var error = Assert.Throws<FormatException>(() => Formula.Read("2 + 3,5", false));
        Assert.True(error.Message.Contains("«,»"), error.Message);
        Assert.Throws<FormatException>(() => Formula.Read("(a + b", false));
        Assert.Throws<FormatException>(() => Formula.Read(@"\begin{foo}x\end{foo}", false));
        Assert.Throws<FormatException>(() => Formula.Read("<math><mi>x</mi>", false));
    }

    public static void HtmlWithMath()
    {
        string math;
        // The math sits in prefixed mml: elements inside HTML; the out argument returns it as an
        // unprefixed <math> element, and π next to r² becomes a two-argument product.
        var formulas = Formula.ReadRichText("<html><body><p>Area: <mml:math><mml:mi>π</mml:mi><mml:msup><mml:mi>r</mml:mi><mml:mn>2</mml:mn></mml:msup></mml:math></p></body></html>", out math, false);
        Assert.Equal("π r 2 ^/2 */2", Postfix(formulas.Single()));
        Assert.True(math.StartsWith("<math>"), math);
        Assert.Equal(null, Formula.ReadRichText("<p>no math</p>", out math, false));
        Assert.Equal(null, math);
    }

    public static void TableFromClipboardText()
    {
        // Clipboard access needs the STA thread that Runner's Main runs on. Rows split at the line
        // break and cells at ";", and "-3" becomes 3 under a unary minus: 4 cells plus 2 counts
        // give mat/6.
        Clipboard.SetText("1;2,5\r\n-3;4 кВт");
        Assert.Equal("1 2.5 3 -/1 4 'kW */2 2 2 mat/6", Postfix(Formula.ReadClipboardTable().Single()));
    }

    public static void ImageCandidatesAreReadAndRanked()
    {
        string[][][] blocks = { new[] { new[] { @"x^{2", @"x^{2}" }, new[] { @"x^2" } } };
        Assert.True(Formula.CanReadImageBlocks(blocks, false), "one candidate reads");
        // The unreadable x^{2 is ranked after both readable alternatives.
        Assert.Equal(@"x^{2}|x^2|x^{2", string.Join("|", Formula.RankImageBlocks(blocks, false)));
        // The key follows meaning, not spelling: braced and unbraced exponents match, another
        // exponent differs, and text that fails to read gives null.
        Assert.Equal(Formula.ImageCandidateKey(@"x^{2}", false), Formula.ImageCandidateKey("x^2", false));
        Assert.True(Formula.ImageCandidateKey("x^3", false) != Formula.ImageCandidateKey("x^2", false), "meaning differs");
        Assert.Equal(null, Formula.ImageCandidateKey(@"x^{2", false));
        // Each result joins one alternative per block with a blank line, so "a" pairs first with
        // "b", then with "c".
        Assert.Equal("a\r\n\r\nb|a\r\n\r\nc", string.Join("|", Formula.RankImageBlocks(new[] { new[] { new[] { "a" } }, new[] { new[] { "b", "c" } } }, false)));
        Assert.Equal("12 'kg */2", Postfix(Formula.ReadImage("12 кг", false).Single()));
    }

    public static void RuledTableImageBecomesMatrix()
    {
        // A 2 × 3 ruled table inside the review's 12-pixel padding, read by the worker path of RecognizeAsync.
        string image = Path.Combine(OcrTests.TempFolder(), "table.png");
        // Vertical rules at x 12, 112, 212 and 310 bound three columns, and horizontal rules at y
        // 12, 92 and 170 bound two rows; digit 4 (cell 3) is drawn at (40 + 100 × 0, 30 + 80 × 1)
        // = (40, 110), the first cell of the second row.
        using (var bitmap = new Bitmap(324, 184))
        {
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                foreach (int x in new[] { 12, 112, 212, 310 }) graphics.FillRectangle(Brushes.Black, x, 12, 2, 160);
                foreach (int y in new[] { 12, 92, 170 }) graphics.FillRectangle(Brushes.Black, 12, y, 300, 2);
                for (int cell = 0; cell < 6; cell++)
                    graphics.DrawString((cell + 1).ToString(), new Font(FontFamily.GenericSansSerif, 24), Brushes.Black, 40 + 100 * (cell % 3), 30 + 80 * (cell / 3));
            }
            bitmap.Save(image);
        }
        // The worker is private, so it is fetched by name through reflection and given the image
        // path, two false flags and no cancellation.
        var worker = typeof(ImageReview).GetMethod("RunWorkerWithTable", BindingFlags.NonPublic | BindingFlags.Static);
        var blocks = (string[][][])worker.Invoke(null, new object[] { image, false, false, CancellationToken.None });
        Assert.True(ImageReview.IsTableResult(blocks), string.Join("|", blocks.SelectMany(block => block.SelectMany(rank => rank))));
        // Six cells plus 2 rows and 3 columns give eight arguments to mat.
        Assert.True(Postfix(Formula.ReadImage(blocks[0][0][0], false).Single()).EndsWith(" 2 3 mat/8"), blocks[0][0][0]);
    }

    public static void TypedFormulaInDialog()
    {
        // Confirm leaves DialogResult at None while the text "a+" does not read, and sets OK once
        // the editor, reached as the first child of the first control, holds "a+b".
        using (var dialog = new FormulaInput("a+", null, false))
        {
            dialog.Show();
            dialog.Confirm();
            Assert.Equal(DialogResult.None, dialog.DialogResult);
            var editor = dialog.Controls[0].Controls[0];
            editor.Text = "a+b";
            dialog.Confirm();
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
            Assert.Equal("a b +/2", Postfix(dialog.Result.Single()));
        }
    }
}
