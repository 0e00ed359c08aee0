using FreeAutoClicker.App.Models;

namespace FreeAutoClicker.App.Services;

/// <summary>
/// The window, pixel and key work that AutoClickEngine hands off during a run.
/// </summary>
public interface IAutomationService
{
    ResolvedClickExecution ResolveExecution(ClickExecution execution, ClickerProfile profile);

    bool PixelConditionMatches(ClickerProfile profile);

    void ExecutePostAction(
        PostActionKind action,
        string value,
        WindowIdentity? expectedTarget,
        CancellationToken cancellationToken);
}
