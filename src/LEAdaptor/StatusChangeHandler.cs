/*
 * Callback signature for status events: event type, event ID, peer ID.
 */
namespace LEAdaptor;

public delegate void StatusChangeHandler(uint eventType, uint eventID, uint peerID);
