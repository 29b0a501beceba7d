/*
 * Lays out the two small windows by stacking boxes down from the top: each box's top comes from
 * the bottom of the one above, buttons sit in a box's foot, and a box's body stops just above its
 * buttons. Both methods return a filled record whose Height comes from the lowest box, so the
 * window can be sized after the layout.
 */
namespace VikingColonies.Core;

// The two small windows: the bug report and the idea box. Each holds
// a subtitle, a few boxes and their buttons, and where each one sits
// is decided here rather than re-derived at each call site.
public static class SmallWindowLayout {
  private const float Side = 30f;
  private const float Pad = 10f;
  private const float SubtitleTop = -58f;
  private const float SubtitleHeight = 28f;
  private const float BoxTop = -90f;
  private const float BoxFrame = 76f;

  // The bug report: a subtitle, the report box with its folder button,
  // then the send box with its two site buttons, then the reply.
  public static ReportBoxes Report(float width)
  {
    var b = new ReportBoxes();
    // Half the usable width: a 600-wide window gives 270, so every box spans -270 to 270 and keeps
    // 30 clear on each side.
    float half = width / 2f - Side;
    b.Subtitle = CampWindowLayout.FromTo(-half, half, SubtitleTop, SubtitleHeight);
    b.Report = new UiBox(0, BoxTop, 2f * half, 188);
    b.Folder = CampWindowLayout.FootButton(b.Report, 0, 200);
    b.ReportBody = CampWindowLayout.Body(b.Report, b.Folder.Top + 6);
    // GitHub on the left, Discord on the right, each its own button.
    b.Send = new UiBox(0, b.Report.Bottom - 12, 2f * half, 112);
    b.GitHub = CampWindowLayout.FootButton(b.Send, -125, 230);
    b.Discord = CampWindowLayout.FootButton(b.Send, 125, 230);
    b.SendBody = CampWindowLayout.Body(b.Send, b.GitHub.Top + 6);
    // The reply, below Send.
    b.Reply = CampWindowLayout.FromTo(-half, half, b.Send.Bottom - 6, 44);
    // Tops run negative downward, so negating the reply's bottom gives the depth used, and 58 more
    // is added below it.
    b.Height = -b.Reply.Bottom + 58;
    return b;
  }

  // The idea box: a subtitle and one box with its two site buttons.
  public static FeedbackBoxes Feedback(float width)
  {
    var b = new FeedbackBoxes();
    float half = width / 2f - Side;
    b.Subtitle = CampWindowLayout.FromTo(-half, half, SubtitleTop, SubtitleHeight);
    b.Tell = new UiBox(0, BoxTop, 2f * half, 142);
    // The two site buttons: Discord on the left, GitHub on the right.
    b.Discord = CampWindowLayout.FootButton(b.Tell, -115, 210);
    b.GitHub = CampWindowLayout.FootButton(b.Tell, 115, 210);
    b.TellBody = CampWindowLayout.Body(b.Tell, b.Discord.Top + 6);
    b.Height = -b.Tell.Bottom + 58;
    return b;
  }
}
