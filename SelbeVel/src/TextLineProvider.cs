/*
 * Hands out lines one at a time and accepts lines pushed back or queued. It also breaks mixed
 * lines into pages and keeps a transpose flag for the next line.
 */
using System.Collections.Generic;

namespace SelbeVel;

public interface TextLineProvider{
    string GetNextLine();
    /// <summary>
    /// Takes the line that was just read back, so the next GetNextLine call can return it again.
    /// </summary>
    void GoBackOneLine(string line);
    void EnqueueLine(string line, bool addToEnd);
    void EnqueueLines(List<string> lines);
    void BreakPage(List<MixedLine> lines, float longestLineWidth, float height);  // generate pages for this provider
    bool TransposeNextLine();
    void SetTransposeNextLine(bool transpose);
}
