/*
 * Builds a PDF with a title and a 700-word paragraph, saves it to a temporary file and reads its
 * text back with the pdftotext tool. The test checks that every word comes out in order and that
 * the footer callback ran once for each of two pages. When pdftotext can't be started, the test
 * returns early and passes.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using ZensaVik.Core;

namespace ZensaVik.Tests.Pdf;

public class PdfWriterTests
{
    [Fact]
    public void Long_paragraph_flows_onto_a_second_page_with_every_word_and_each_page_footer()
    {
        var words = Enumerable.Range(1, 700).Select(i => "word" + i).ToList();
        var pdf = new PdfWriter();
        pdf.Title("Evidence");
        pdf.Paragraph(string.Join(" ", words));
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        // The footer callback gets the page number and the page count. The assertions below look
        // for single spaces around the dot, so they rely on the extracted text not keeping the
        // callback's double spaces.
        File.WriteAllBytes(path, pdf.Save("Evidence", new DateTime(2025, 5, 1), (page, pages) => $"Evidence  ·  page {page} of {pages}"));
        try
        {
            string text;
            try
            {
                // The "-" argument makes pdftotext write to standard output. That output is read
                // to the end before WaitForExit, so a full pipe can't stall the child process.
                using var p = Process.Start(new ProcessStartInfo("pdftotext", $"\"{path}\" -") { UseShellExecute = false, RedirectStandardOutput = true });
                text = p!.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return; // pdftotext is not installed here.
            }
            // The whole sequence of word tokens is compared, so a dropped, repeated or reordered
            // word at the page break fails. Footer text holds no such tokens.
            Assert.Equal(words, Regex.Matches(text, @"word\d+").Cast<Match>().Select(m => m.Value));
            Assert.Contains("Evidence · page 1 of 2", text);
            Assert.Contains("Evidence · page 2 of 2", text);
        }
        finally
        {
            // This runs after the early return too, so the temporary PDF is removed either way.
            File.Delete(path);
        }
    }
}
