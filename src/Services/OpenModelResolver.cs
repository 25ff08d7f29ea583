namespace TeklaMcpServer.Services;

/// <summary>
/// The open model's name and folder for the resources and tools that file things by model.
/// With <c>preferAttached</c> the running Tekla is asked; without it only the model this server
/// still knows to be open (<see cref="OpenModelMemory.Fresh"/>) is given, and nothing calls Tekla.
/// Null when no model is open or Tekla does not answer.
/// </summary>
public sealed class OpenModelResolver
{
    private readonly TeklaModelService _model;

    public OpenModelResolver(TeklaModelService model) => _model = model;

    public (string ModelName, string ModelPath)? Open(bool preferAttached)
    {
        if (!preferAttached) return OpenModelMemory.Fresh();
        var info = _model.TryGetModelInfo();
        return info == null || string.IsNullOrWhiteSpace(info.ModelPath) ? null : (info.ModelName, info.ModelPath);
    }
}
