/*
 * Callback raised when items are selected, receiving the combo box as object.
 */
namespace SelbeVel;

public interface MultiComboListener{
    void OnItemsSelected(object comboBox);
}
