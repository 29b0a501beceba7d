/*
 * Works out the creative bar from its height: the hover box is pinned near the bottom, the button
 * box fills the space above it, and Button places each row inside that box from the stored first
 * top and width.
 */
using System;

namespace VikingColonies.Core;

// The creative bar: the two boxes it draws and the rows it refreshes —
// where each one sits. Read a [CreativeBarBoxes] and get each box's
// Unity rectangle once, rather than re-deriving it at each call site.
public struct CreativeBarBoxes {
  // The bar's own box, holding the buttons.
  public UiBox Box;
  // The box shown for the button under the mouse.
  public UiBox Hover;
  public UiBox HoverBody;
  // How many 36-pixel rows fit in the bar; none if it is too short.
  public int Rows;

  private float _firstTop;
  private float _buttonWidth;

  internal CreativeBarBoxes(UiBox box, UiBox hover, UiBox hoverBody,
                            int rows, float firstTop, float buttonWidth)
  {
    Box = box;
    Hover = hover;
    HoverBody = hoverBody;
    Rows = rows;
    _firstTop = firstTop;
    _buttonWidth = buttonWidth;
  }

  public UiBox Button(int row) =>
    new(Box.X, _firstTop - row * 36, _buttonWidth, 30);
}

public static class CreativeBarLayout {
  public const float Width = 210;
  public const float Gap = 6;

  private const float Pad = 10;
  private const float HoverLines = 112;

  public static CreativeBarBoxes For(float height)
  {
    float cellWidth = Width - 2 * Pad;
    float buildable = 152;
    var b = new UiBox(0, -height + Pad + buildable, cellWidth, buildable);
    // The hover box's body, inset by the padding.
    var hoverBody = CampWindowLayout.FromTo(-cellWidth / 2 + Pad, cellWidth / 2 - Pad,
      b.Top - 30, HoverLines);
    // The button box runs from 10 below the top down to 12 above the hover box, and its height is
    // never negative.
    var box = new UiBox(0, -Pad, cellWidth, Math.Max(0, -Pad - (b.Top + 12)));
    float firstTop = box.Top - 30;
    // Whole 36-pixel steps left after the first button and padding: a 600-high bar gives a 416 box
    // and (416 - 34) / 36 = 10 rows, while a short bar goes negative and is clamped to 0.
    int rows = Math.Max(0, (int)((box.Height - 30 - Pad + 6) / 36));
    return new CreativeBarBoxes(box, b, hoverBody, rows, firstTop,
                                cellWidth - 20);
  }
}
