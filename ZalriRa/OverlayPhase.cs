/*
 * OverlayPhase: what the capture overlay shows, one state per step of a reply.
 */
namespace ZalriRa;

internal enum OverlayPhase { Hidden, Listening, Transcribing, Drafting, Inserted, Pending, Message, Limit }
