/*
 * A line drawn onto a WPF Canvas using document settings, with chords, offsets and a right-to-left
 * offset.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace SelbeVel;


public interface TextLine{
    void Render(Canvas canvas, DocumentSettings settings);
    List<ChordWord> Chords { get; }
    void OffsetLine(float dx, float dy);
    float RtlOffset{ get; set; }
}
