/*
 * Pairs a voice clip's file path with its playback duration.
 */
namespace BelleVio.Own;

public sealed record CommentaryVoiceClip(string Path, TimeSpan Duration);
