/*
 * Translates UI text into English at runtime by looking up source strings in an embedded JSON
 * table, falling back to regex templates for strings with numbered placeholders, and keeps WPF
 * elements in step when the language switches. Translate checks the exact table, then a bounded
 * cache, then the templates, most specific first. Changed fires on each switch. Watch ties a
 * LanguageRefresh to an element so that the listed properties are re-coerced. RegisterScope swaps
 * string tooltips for their translation only while they are open, and PreserveText or name-like
 * bound paths keep text untranslated.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Calnevo.Localization;

public sealed class ModuleLanguage
{
	/// <summary>
	/// False means every string passes through Translate unchanged.
	/// </summary>
	private bool _isEnglish;
	private readonly Dictionary<string, string> _english;
	/// <summary>
	/// Holds one entry per placeholder key, sorted in the constructor; SpecificLength counts the
	/// key's literal characters.
	/// </summary>
	private readonly List<(string Prefix, int SpecificLength, Regex Pattern, string Template)> _templates = [];
	/// <summary>
	/// Holds template results, including misses stored as the input itself, so later calls skip the
	/// regex scan.
	/// </summary>
	private readonly Dictionary<string, string> _cache = new(StringComparer.Ordinal);
	private readonly object _sync = new();
	public event EventHandler? Changed;
	private ModuleLanguage()
	{
		using var stream = typeof(ModuleLanguage).Assembly.GetManifestResourceStream("Calnevo.ModuleEnglish.json") ?? throw new InvalidOperationException("Missing module translations.");
		_english = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
		// Only keys containing "{" followed by a digit become templates; all keys stay in _english
		// for exact lookup.
		foreach (var pair in _english.Where(p => Regex.IsMatch(p.Key, @"\{\d+")))
		{
			var parameters = Regex.Matches(pair.Key, @"\{(\d+)(?:[^}]*)\}");
			var pattern = "\\A"; var start = 0;
			foreach (Match parameter in parameters)
			{
				// Each placeholder becomes a lazy named group p<number>, with the literal text
				// before it escaped. For the key "Lap {0} of {1}" this builds \ALap\ (?<p0>.*?)\
				// of\ (?<p1>.*?)\z.
				pattern += Regex.Escape(pair.Key[start..parameter.Index]) + "(?<p" + parameter.Groups[1].Value + ">.*?)"; start = parameter.Index + parameter.Length;
			}
			pattern += Regex.Escape(pair.Key[start..]) + "\\z";
			// Prefix is the literal text before the first placeholder and acts as a cheap
			// StartsWith filter. For "Lap {0} of {1}", SpecificLength is 14 - 6 = 8. Each regex
			// times out after 10 ms.
			_templates.Add((pair.Key[..parameters[0].Index], pair.Key.Length - parameters.Cast<Match>().Sum(match => match.Length), new(pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(10)), pair.Value));
		}
		// Templates with more literal characters are tried first, and ties go to the longer
		// prefix, so a looser template cannot capture text that a tighter one would match.
		_templates.Sort((a, b) => { var result = b.SpecificLength.CompareTo(a.SpecificLength); return result == 0 ? b.Prefix.Length.CompareTo(a.Prefix.Length) : result; });
	}
	public static ModuleLanguage Instance { get; } = new();
	public void SetLanguage(string language)
	{
		var english = language == "en";
		// Repeated calls with the same language neither clear the cache nor raise Changed.
		if (_isEnglish == english) return;
		_isEnglish = english; lock (_sync) _cache.Clear(); Changed?.Invoke(this, EventArgs.Empty);
	}
	public static string Text(string value) => Instance.Translate(value ?? "");
	private string Translate(string value)
	{
		if (!_isEnglish || value.Length == 0) return value;
		if (_english.TryGetValue(value, out var direct)) return direct;
		// Exact table hits return before this point, so they are never cached.
		lock (_sync) if (_cache.TryGetValue(value, out var cached)) return cached;
		var result = value;
		foreach (var template in _templates)
		{
			if (!value.StartsWith(template.Prefix, StringComparison.Ordinal)) continue;
			Match match;
			// A template whose match times out is skipped as if it had not matched.
			try { match = template.Pattern.Match(value); }
			catch (RegexMatchTimeoutException) { continue; }
			if (match.Success)
			{
				// Each {n...} in the English template, including any format suffix, is replaced by
				// the text captured as pn. With the earlier key, "Lap 3 of 20" puts 3 and 20 into
				// the English wording.
				result = Regex.Replace(template.Template, @"\{(\d+)(?:[^}]*)\}", m => match.Groups["p" + m.Groups[1].Value].Value);
				break;
			}
		}
		lock (_sync)
		{
			// The cache is emptied wholesale once it reaches 2048 entries, so it never grows past
			// that.
			if (_cache.Count >= 2048) _cache.Clear();
			_cache[value] = result;
		}
		return result;
	}
	internal static void Watch(DependencyObject target, params DependencyProperty[] properties)
	{
		var refresh = new LanguageRefresh(target, properties);
		// Storing the refresh object on the target keeps it alive as long as the element, because
		// the weak event manager does not keep the handler's owner alive.
		target.SetValue(RefreshProperty, refresh);
	}
	private sealed class LanguageRefresh
	{
		private readonly DependencyObject _target;
		private readonly DependencyProperty[] _properties;
		public LanguageRefresh(DependencyObject target, DependencyProperty[] properties)
		{
			_target = target; _properties = properties;
			WeakEventManager<ModuleLanguage, EventArgs>.AddHandler(Instance, nameof(Instance.Changed), Refresh);
		}
		private void Refresh(object? sender, EventArgs e)
		{
			// Changed can be raised off the UI thread, so coercion is posted to the target's
			// dispatcher when needed.
			if (_target.Dispatcher.CheckAccess()) Apply(); else _target.Dispatcher.BeginInvoke(Apply);
		}
		/// <summary>
		/// Re-coercing lets each property's coercion callback translate its value again for the new
		/// language.
		/// </summary>
		private void Apply() { foreach (var property in _properties) _target.CoerceValue(property); }
	}
	internal sealed class Strings : DataTemplateSelector
	{
		private readonly DataTemplate _text = StringTemplate();
		/// <summary>
		/// Returning null for non-strings leaves template choice to the default lookup.
		/// </summary>
		public override DataTemplate SelectTemplate(object item, DependencyObject container) => item is string ? _text : null;
	}
	internal static object Coerce(DependencyObject _, object value) => value is string text ? Text(text) : value;
	/// <summary>
	/// On each Loaded, applies the style keyed by baseType if no style is set, so a derived control
	/// looks like its base; SetCurrentValue keeps any binding.
	/// </summary>
	internal static void InheritStyle(FrameworkElement element, Type baseType) => element.Loaded += (_, _) => { if (element.Style is null && element.TryFindResource(baseType) is Style style) element.SetCurrentValue(FrameworkElement.StyleProperty, style); };
	private static readonly DependencyProperty RefreshProperty = DependencyProperty.RegisterAttached("Refresh", typeof(object), typeof(ModuleLanguage));
	/// <summary>
	/// Inherits, so setting it on a container preserves text for every descendant.
	/// </summary>
	public static readonly DependencyProperty PreserveTextProperty = DependencyProperty.RegisterAttached("PreserveText", typeof(bool), typeof(ModuleLanguage), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
	public static void RegisterScope(FrameworkElement scope)
	{
		// The original string is kept in OriginalTip and restored on closing. The stored tooltip
		// therefore stays in the source language and is translated afresh on each opening.
		scope.AddHandler(ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler((_, e) =>
		{ if (e.Source is FrameworkElement element && element.ToolTip is string tip && !IsUserText(element, FrameworkElement.ToolTipProperty)) { element.SetValue(OriginalTipProperty, tip); element.SetCurrentValue(FrameworkElement.ToolTipProperty, Text(tip)); } }));
		scope.AddHandler(ToolTipService.ToolTipClosingEvent, new ToolTipEventHandler((_, e) =>
		{ if (e.Source is FrameworkElement element && element.ReadLocalValue(OriginalTipProperty) is string tip) { element.SetCurrentValue(FrameworkElement.ToolTipProperty, tip); element.ClearValue(OriginalTipProperty); } }));
	}
	private static readonly DependencyProperty OriginalTipProperty = DependencyProperty.RegisterAttached("OriginalTip", typeof(string), typeof(ModuleLanguage));
	internal static DataTemplate StringTemplate()
	{
		var text = new FrameworkElementFactory(typeof(LocalTextBlock)); text.SetBinding(TextBlock.TextProperty, new Binding());
		return new() { VisualTree = text };
	}
	internal static bool IsUserText(DependencyObject target, DependencyProperty property)
	{
		var path = BindingOperations.GetBinding(target, property)?.Path?.Path;
		// Matches whole path segments at the end, so "Driver.Name" counts as user text while
		// "NameLabel" does not.
		return GetPreserveText(target) || (path is not null && Regex.IsMatch(path, @"(^|\.)(Name|FullName|DisplayName|Driver|DriverName|Team|TeamName|RoomName|Email|MessageText|ChatText|Number|CarNumber)$"));
	}
	public static void SetPreserveText(DependencyObject target, bool value) => target.SetValue(PreserveTextProperty, value);
	public static bool GetPreserveText(DependencyObject target) => (bool)target.GetValue(PreserveTextProperty);
}
