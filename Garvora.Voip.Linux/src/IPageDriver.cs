namespace Garvora.Voip.Linux;

/// <summary>
/// Driver-fasad mot en webbsida: JavaScript-evaluering, DevTools-event och forlorad sida.
/// </summary>
public interface IPageDriver
{
    /// <summary>DevTools-eventen.</summary>
    event Action<string, string>? DevToolsEvent;
    event Action<string>? Lost;
    /// <summary>
    /// The call returns no value from the evaluated expression.
    /// </summary>
    void Evaluate(string expression);
}
