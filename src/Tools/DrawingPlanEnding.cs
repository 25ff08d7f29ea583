namespace TeklaMcpServer.Tools {
  // What a finished drawing plan does with its drawing (DrawingPlanSteps.DecideEnding).
  internal enum DrawingPlanEnding {
    Save,
    LeaveOpen,
    Discard,
    CloseUnchanged,
    KeepAsFound
  }
}
