using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;


namespace FoxNotes.Views
{
	public partial class EditorPage : ContentPage
	{
		internal static string NormalizeWikiName(string value) =>
			value.Trim().Replace("\\", "/");

		private sealed class ImagePickerItem
		{
			public string WikiName { get; init; } = string.Empty;
			public string DisplayName { get; init; } = string.Empty;
			public string? PhysicalPath { get; init; }
			public ImageSource? Thumbnail { get; init; }
		}

		private static void AddImageEntryFromPath(string wikiName, string? physicalPath, ref ImagePickerState state)
		{
			if (string.IsNullOrWhiteSpace(wikiName))
				return;

			var normalizedWikiName = wikiName.Trim();
			var displayName = Path.GetFileName(normalizedWikiName);
			if (string.IsNullOrWhiteSpace(displayName))
				displayName = normalizedWikiName;

			if (!state.itemsByName.TryGetValue(normalizedWikiName, out var existing))
			{
				state.itemsByName[normalizedWikiName] = new ImagePickerItem
				{
					WikiName = normalizedWikiName,
					DisplayName = displayName,
					PhysicalPath = physicalPath
				};
			}
			else if (string.IsNullOrWhiteSpace(existing.PhysicalPath) && !string.IsNullOrWhiteSpace(physicalPath))
			{
				state.itemsByName[normalizedWikiName] = new ImagePickerItem
				{
					WikiName = existing.WikiName,
					DisplayName = existing.DisplayName,
					PhysicalPath = physicalPath
				};
			}
		}

#if GTK
		private async Task ForceLinuxPreviewScrollAsync()
		{
			if (_editorClosing || !_pendingPreviewAutoScroll || PreviewWebView?.Handler?.PlatformView is not WebKit.WebView)
				return;

			string ratio = _pendingPreviewRatio.ToString(CultureInfo.InvariantCulture);
			string script =
				"\n(function() {\n" +
				"    const ratio = " + ratio + ";\n" +
				"    const root = document.scrollingElement || document.documentElement || document.body;\n" +
				"    const anchor = document.getElementById('cursor-anchor');\n" +
				"    if (!root) return 'NO_ROOT';\n" +
				"\n" +
				"    const maxScroll = Math.max(0, root.scrollHeight - root.clientHeight);\n" +
				"    let target = maxScroll * ratio;\n" +
				"\n" +
				"    if (anchor) {\n" +
				"        try {\n" +
				"            anchor.scrollIntoView({ behavior: 'auto', block: 'center', inline: 'nearest' });\n" +
				"            target = Math.max(0, Math.min(maxScroll,\n" +
				"                (window.scrollY || root.scrollTop || 0)));\n" +
				"        } catch (_) {\n" +
				"            const rect = anchor.getBoundingClientRect();\n" +
				"            target = Math.max(0, Math.min(maxScroll,\n" +
				"                (window.scrollY || root.scrollTop || 0) + rect.top - root.clientHeight * 0.42));\n" +
				"            window.scrollTo(0, target);\n" +
				"            root.scrollTop = target;\n" +
				"        }\n" +
				"    } else {\n" +
				"        window.scrollTo(0, target);\n" +
				"        root.scrollTop = target;\n" +
				"    }\n" +
				"\n" +
				"    return 'anchor=' + (!!anchor) +\n" +
				"           ';top=' + Math.round(window.scrollY || root.scrollTop || 0) +\n" +
				"           ';target=' + Math.round(target) +\n" +
				"           ';max=' + Math.round(maxScroll) +\n" +
				"           ';h=' + root.scrollHeight +\n" +
				"           ';view=' + root.clientHeight;\n" +
				"})();";

			try
			{
				if (_editorClosing)
					return;

				string result = await PreviewWebView.EvaluateJavaScriptAsync(script);
				if (_editorClosing)
					return;

				Console.WriteLine("[PREVIEW SYNC JS] " + result);
			}
			catch (Exception ex)
			{
				Console.WriteLine("[PREVIEW SYNC JS] ERROR " + ex.GetType().Name + ": " + ex.Message);
			}
		}

		private async Task ProbeLinuxPreviewAfterLoadAsync(int generation)
		{
			const string domProbeScript =
				"\n(function() {\n" +
				"    const root = document.scrollingElement || document.documentElement || document.body;\n" +
				"    const body = document.body;\n" +
				"    return 'ready=' + document.readyState +\n" +
				"           ';body=' + (body ? body.innerText.length : -1) +\n" +
				"           ';h=' + (root ? root.scrollHeight : -1) +\n" +
				"           ';view=' + (root ? root.clientHeight : -1);\n" +
				"})();";

			int[] delays = { 35, 85, 160, 300, 500 };
			for (int i = 0; i < delays.Length; i++)
			{
				await Task.Delay(delays[i]);
				if (_editorClosing || generation != _linuxPreviewLoadGeneration)
					return;

				if (PreviewWebView?.Handler?.PlatformView is not WebKit.WebView platformWebView)
					return;

				RequestLinuxPreviewRaster(platformWebView);

				try
				{
					string probe = await PreviewWebView.EvaluateJavaScriptAsync(domProbeScript);
					if (_editorClosing || generation != _linuxPreviewLoadGeneration)
						return;

					Console.WriteLine("[PREVIEW DOM] " + probe);
				}
				catch (Exception ex)
				{
					if (_editorClosing || generation != _linuxPreviewLoadGeneration)
						return;

					Console.WriteLine("[PREVIEW DOM] probe warning " + ex.GetType().Name + ": " + ex.Message);
				}

				if (_pendingPreviewAutoScroll)
					await ForceLinuxPreviewScrollAsync();
			}

			if (!_editorClosing && generation == _linuxPreviewLoadGeneration)
				_pendingPreviewAutoScroll = false;
		}
#endif
	}
}
