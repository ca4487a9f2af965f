namespace WasmsAgent {
  // The desk page's state message, as Policy.Message reads it.
  internal sealed class DeskState {
    internal int Unread, Assigned; internal long Activity; internal bool Connected; internal string Role, Availability;
  }
}
