/*
 * Returns text to append, given a typed pattern and its first match.
 */
namespace SelbeVel;

public interface IAutoAppendDataProvider{
    string GetAppendText(string textPattern, string firstMatch);
}
