/*
 * How a listening session was started: by holding the hotkey, or hands-free after a tap.
 */
namespace ZalriRa.Core;

public enum ListenMode { Hold, HandsFree }
