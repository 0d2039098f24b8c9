/*
 * Internal contract for a web plugin. It reports its plugin type, creates web views, and supplies
 * materials and textures through callbacks. It also sets global options: autoplay, storage,
 * certificate errors, user agent, remote debugging and clearing all data.
 */
using UnityEngine;

namespace Vuplex.WebView
{
 internal interface IWebPlugin
 {
  WebPluginType Type { get; }

  void CreateMaterial(System.Action<Material> callback);

  void CreateTexture(float width, float height, System.Action<Texture2D> callback);

  void CreateVideoMaterial(System.Action<Material> callback);

  IWebView CreateWebView();

  void EnableRemoteDebugging();

  void ClearAllData();

  void SetAutoplayEnabled(bool enabled);

  void SetIgnoreCertificateErrors(bool ignore);

  void SetStorageEnabled(bool enabled);

  void SetUserAgent(bool mobile);

  void SetUserAgent(string userAgent);
 }
}
