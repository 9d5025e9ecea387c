/*
 * Returns the candidate strings that match a typed text pattern.
 */
using System.Collections.Generic;

namespace SelbeVel;

public interface IAutoCompleteDataProvider{
    IEnumerable<string> GetItems(string textPattern);
}
