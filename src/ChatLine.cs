using System.Windows.Media;

namespace dIRC;

/// <summary>
/// One line of a target's transcript, kept so the window can be rendered again.
/// </summary>
public sealed record ChatLine(DateTime Time, string Text, Brush Color);

/// <summary>
/// One row of the channel list (RPL_LIST).
/// </summary>
public sealed record ChannelListItem(string Channel, int Users, string Topic);
