/*
 * Tests for the NDW020 rule, which flags numbers formatted with the current culture on their way
 * into exception text. Each test hands a small C# source to Findings. Findings prepends Usings,
 * compiles it with Sources.Compile, optionally raises NDW020 to a warning, and runs
 * InvariantExceptionTextAnalyzer. It then reduces every diagnostic to a "line: message" string,
 * which the test compares with an expected array or requires to be empty.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Xunit;

namespace NumSharp.Build.Analyzer.Tests
{
    public class InvariantExceptionTextAnalyzerTests
    {
        /// <summary>
        /// This prefix takes exactly one line, so the zero-based line of a diagnostic in the
        /// compiled text equals the one-based line in the test's own source.
        /// </summary>
        private const string Usings = "using System; using System.Globalization; using System.Text;\n";

        /// <summary>
        /// The NDW020 findings as the compiler runs the analyzer, each as "line: message" with the
        /// message's common words left out; lines count from the source's first line as 1.
        /// </summary>
        private static string[] Findings(string source, bool turnedOn = true)
        {
            var compilation = Sources.Compile(Usings + source);
            // Without this entry the rule reports nothing, as OffByDefault shows.
            if (turnedOn)
                compilation = compilation.WithOptions(compilation.Options.WithSpecificDiagnosticOptions(
                    ImmutableDictionary<string, ReportDiagnostic>.Empty.Add("NDW020", ReportDiagnostic.Warn)));
            // Blocks on the task, since the tests are synchronous.
            var diagnostics = compilation
                .WithAnalyzers(ImmutableArray.Create<DiagnosticAnalyzer>(new InvariantExceptionTextAnalyzer()))
                .GetAnalyzerDiagnosticsAsync().Result;

            // Sorting by span start keeps the findings in source order, so the expected arrays
            // read top to bottom.
            return diagnostics.OrderBy(d => d.Location.SourceSpan.Start).Select(d =>
            {
                Assert.Equal("NDW020", d.Id);
                var message = d.GetMessage(CultureInfo.InvariantCulture);
                // Everything from ", so the text changes" onward is cut, and the fixed phrases are
                // removed. If a message lacks that tail, IndexOf returns -1 and Substring throws,
                // which fails the test.
                message = message.Substring(0, message.IndexOf(", so the text changes", StringComparison.Ordinal))
                    .Replace(" formats a number with the current culture", "")
                    .Replace(" inside an exception message", "")
                    .Replace(", whose text reaches an exception message", "");
                // For example, the Hole method is the source's third line and sits at index 3
                // after the Usings line, so it is reported as "3: ...".
                return d.Location.GetLineSpan().StartLinePosition.Line + ": " + message;
            }).ToArray();
        }

        [Fact]
        public void Direct_EachWayOfFormattingANumber()
        {
            var findings = Findings(@"class C
{
    void Hole(double d, int i) => throw new Exception($""{d} {i} {d}"");
    void Plus(double d) => throw new Exception(""d="" + d);
    void PlusEquals(double d) { var s = ""d=""; s += d; throw new Exception(s); }
    void ToText(double d) => throw new Exception(d.ToString());
    void Converted(double d) => throw new Exception(Convert.ToString(d));
    void Formatted(double d) => throw new Exception(string.Format(""{0}"", d));
    void Joined(double[] ds) => throw new Exception(string.Join("","", ds));
    void Assigned(double d) { string m; m = $""{d}""; throw new Exception(m); }
    void Built(double d)
    {
        var sb = new StringBuilder();
        sb.Append(d);
        sb.AppendFormat(""{0}"", d);
        sb.AppendJoin("","", new[] { d });
        sb.Insert(0, d);
        throw new Exception(sb.ToString());
    }
}
class E : Exception { public E(double d) : base(""d="" + d) { } }");

            Assert.Equal(new[]
            {
                "3: the interpolation {d} (double) and 2 more",
                "4: the + operand d (double)",
                "5: the += operand d (double)",
                "6: 'd.ToString()' (double) without a format provider",
                "7: 'Convert.ToString(d)' (double) without a format provider",
                "8: string.Format over d (double) without a format provider",
                "9: string.Join over double",
                "10: the interpolation {d} (double)",
                "14: 'sb.Append(d)' (double)",
                "15: StringBuilder.AppendFormat over d (double) without a format provider",
                "16: StringBuilder.AppendJoin over double",
                "17: 'sb.Insert(0, d)' (double)",
                "21: the + operand d (double)",
            }, findings);
        }

        [Fact]
        public void ActualValue_OfArgumentOutOfRangeExceptionAndItsDerivedTypes()
        {
            // Text passes a string as actualValue and must not be flagged. The Range class checks
            // that a derived constructor's forwarded object value is caught where it reaches the
            // base.
            var findings = Findings(@"class C
{
    void Plain(int n) => throw new ArgumentOutOfRangeException(nameof(n), n, ""bad"");
    void Derived(double d) => throw new Range(d);
    void Text(string s) => throw new ArgumentOutOfRangeException(nameof(s), s, ""bad"");
}
class Range : ArgumentOutOfRangeException { public Range(object actualValue) : base(""p"", actualValue, ""bad"") { } }");

            Assert.Equal(new[]
            {
                "3: the actualValue n (int), which ArgumentOutOfRangeException appends to its text,",
                "4: the actualValue d (double), which ArgumentOutOfRangeException appends to its text,",
                "7: the actualValue actualValue (object), which ArgumentOutOfRangeException appends to its text,",
            }, findings);
        }

        [Fact]
        public void Reached_MethodsGettersLocalFunctionsAndToStringOverrides()
        {
            var findings = Findings(@"class Shape
{
    public int N;
    public override string ToString() => $""{N}"";
    public string Describe()
    {
        Func<string> lambda = () => $""{N}"";
        return ""n="" + N;
    }
    public string Label { get { return $""{N}""; } }
    string A(int k) => k > 0 ? B(k - 1) : $""{k}"";
    string B(int k) => A(k);
    public void Throw()
    {
        string Local() => $""{N}"";
        throw new Exception(Describe() + Describe() + Label + Local() + $""{this}"" + A(1));
    }
}");

            // Each finding sits at the formatting site inside the reached member and names that
            // member, including the getter as get_Label and the local function as Local.
            Assert.Equal(new[]
            {
                "4: the interpolation {N} (int) in 'Shape.ToString'",
                "8: the + operand N (int) in 'Shape.Describe'",
                "10: the interpolation {N} (int) in 'Shape.get_Label'",
                "11: the interpolation {k} (int) in 'Shape.A'",
                "15: the interpolation {N} (int) in 'Shape.Local'",
            }, findings);
        }

        [Fact]
        public void CultureChosen_NotFlagged()
        {
            // Four ways of supplying the invariant culture, none of which may be flagged.
            Assert.Empty(Findings(@"class C
{
    void Created(double d) => throw new Exception(string.Create(CultureInfo.InvariantCulture, $""{d}""));
    void Formattable(double d) => throw new Exception(FormattableString.Invariant($""{d}""));
    void Provider(double d) => throw new Exception(d.ToString(CultureInfo.InvariantCulture));
    void Builder(double d) { var sb = new StringBuilder(); sb.AppendFormat(CultureInfo.InvariantCulture, ""{0}"", d); throw new Exception(sb.ToString()); }
}"));
        }

        [Fact]
        public void HoleTypes_OnlyThoseThatMayBeNumbersAreFlagged()
        {
            // Enums, bool, char, string, Guid and a type constrained to Exception count as fixed
            // text. A nullable int, object and an unconstrained type parameter may hold numbers.
            var findings = Findings(@"class C
{
    void Fixed(DayOfWeek e, bool b, char c, string s, Guid g) => throw new Exception($""{e}{b}{c}{s}{g}"");
    void Variant<T, X>(X x, int? n, object o, T t) where X : Exception => throw new Exception($""{x}{n}{o}{t}"");
}");

            // Only the Variant line is reported: {n} is named and {o} and {t} are the two more.
            Assert.Equal(new[] { "4: the interpolation {n} (int?) and 2 more" }, findings);
        }

        [Fact]
        public void OffByDefault()
        {
            // The same finding as in Direct, with no diagnostic option set.
            Assert.Empty(Findings(@"class C { void M(double d) => throw new Exception($""{d}""); }", turnedOn: false));
        }
    }
}
