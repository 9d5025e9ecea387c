/*
 * Reads, writes and generates a sortable string, plus a separate non-sortable value.
 */
namespace SelbeVel;

public interface Sortable{
    string GetSortableValue();
    void SetSortableValue(string value);
    void GenerateSortableValue();
    string GetNonSortableValue();
}
