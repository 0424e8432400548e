using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Auth.Screens;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace Garvora.Phone.Ui;

/// <summary>
/// The sign-in screen over a <see cref="SignInFlow"/>: e-mail and password, and a button per
/// social provider the flow offers. The fields write into the flow; its busy state and message
/// are shown as they change, and a change of language redraws the words.
/// </summary>
public sealed class SignInView : UserControl
{
    private readonly SignInFlow _flow;
    private readonly string _title;
    private readonly WpfTextBox _email;
    private readonly PasswordBox _password;
    private readonly TextBlock _message = Kit.Caption("", 8).TestId("sign-in-message");
    private Button? _submit;

    public SignInView(SignInFlow flow, string title)
    {
        _flow = flow;
        _title = title;
        _email = new WpfTextBox { Text = flow.Email, MaxLength = 254 }.TestId("sign-in-email");
        _password = new PasswordBox { MaxLength = 128 }.TestId("sign-in-password");
        _email.TextChanged += (_, _) => flow.Email = _email.Text ?? "";
        _password.PasswordChanged += (_, _) => flow.Password = _password.Password;
        // Enter in either field signs in.
        _email.KeyDown += OnKey;
        _password.KeyDown += OnKey;
        _message.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        _message.Foreground = Kit.Red;
        AutomationProperties.SetLiveSetting(_message, AutomationLiveSetting.Polite);
        this.TestId("sign-in");
        Loaded += (_, _) => { flow.PropertyChanged += OnFlow; Build(); };
        Unloaded += (_, _) => flow.PropertyChanged -= OnFlow;
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        SignIn();
    }

    private void SignIn()
    {
        if (_flow.Busy || _flow.Email.Trim().Length == 0 || _flow.Password.Length == 0) return;
        _ = _flow.SignInAsync();
    }

    private void OnFlow(object? sender, PropertyChangedEventArgs e) => Dispatcher.Post(() =>
    {
        switch (e.PropertyName)
        {
            case nameof(SignInFlow.Language): Build(); break;
            // The flow clears the password after each try.
            case nameof(SignInFlow.Password) when _password.Password != _flow.Password: _password.Password = _flow.Password; break;
            default: State(); break;
        }
    });

    private void Build()
    {
        var col = new StackPanel { Spacing = 4 };
        var head = Kit.Text(_title, "Garvora.Text.Headline");
        head.HorizontalAlignment = HorizontalAlignment.Center;
        col.Children.Add(head);
        col.Children.Add(Kit.Text(PhoneStrings.SaSignInGarvora, "Garvora.Text.Title", 16));
        AutomationProperties.SetName(_email, PhoneStrings.SignInEmail);
        AutomationProperties.SetName(_password, PhoneStrings.AppPassword);
        // The fields outlive each rebuild, so typed text survives it; a new panel takes them once the old one lets go.
        foreach (Control c in new Control[] { _email, _password, _message })
            if (c.Parent is Panel p) p.Children.Remove(c);
        col.Children.Add(Kit.Caption(PhoneStrings.SignInEmail, 8));
        col.Children.Add(_email);
        col.Children.Add(Kit.Caption(PhoneStrings.AppPassword, 8));
        col.Children.Add(_password);
        col.Children.Add(_message);
        _submit = Kit.Button(PhoneStrings.AppSignIn, true, "sign-in-submit", SignIn);
        _submit.HorizontalAlignment = HorizontalAlignment.Stretch;
        _submit.Margin = new(0, 12, 0, 0);
        col.Children.Add(_submit);
        foreach (var provider in _flow.Options.SocialProviders)
        {
            var social = Kit.Button(PhoneStrings.SignInWith(Provider(provider)), false, "sign-in-" + provider, () => _flow.StartSocial(provider));
            social.HorizontalAlignment = HorizontalAlignment.Stretch;
            social.Margin = new(0, 8, 0, 0);
            col.Children.Add(social);
        }
        Content = Kit.Centered(col, 360);
        State();
    }

    /// <summary>The busy state and the message of the flow.</summary>
    private void State()
    {
        if (_submit is { } b)
        {
            b.IsEnabled = !_flow.Busy;
            b.Content = _flow.Busy ? "…" : PhoneStrings.AppSignIn;
        }
        _email.IsEnabled = _password.IsEnabled = !_flow.Busy;
        var m = _flow.Message;
        _message.Text = m.Kind switch
        {
            SignInMessageKind.Offline when m.Detail == "no_browser" => PhoneStrings.SignInNoBrowser,
            SignInMessageKind.Offline => AuthStrings.Offline,
            SignInMessageKind.PasswordMismatch => PhoneStrings.SignInRefused,
            SignInMessageKind.PasswordRule => AuthStrings.PasswordRule,
            SignInMessageKind.CodeSent => AuthStrings.CodeSent,
            _ => "",
        };
        _message.IsVisible = _message.Text.Length > 0;
    }

    /// <summary>A provider's name as people know it: "google" → "Google".</summary>
    private static string Provider(string id) => id.Length == 0 ? id : char.ToUpperInvariant(id[0]) + id[1..];
}
