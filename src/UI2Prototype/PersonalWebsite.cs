/*
 * Three static helpers each build a shell-execute open request for a fixed web address and pass it
 * to a launcher delegate from the caller. Any exception from the launcher becomes a failed Result
 * with a retry message. GemTool and MoonTool reuse PersonalWebsite.Result.
 */
namespace Bribetro.UI2Prototype {
  using System;
  using System.Diagnostics;
  internal static class PersonalWebsite {
    internal const String Address="https://cn.homepage.example/";
    internal static Result Open(Action<ProcessStartInfo> launch) {
      // With UseShellExecute set, the shell hands the address to the default browser.
      var info=new ProcessStartInfo(Address){UseShellExecute=true,Verb="open"};
      // opened=true means only that launch returned without throwing, not that a page appeared.
      try { launch(info); return new Result{opened=true,message="已请求在默认浏览器打开个人网站。"}; }
      catch (Exception) { return new Result{opened=false,message="暂时无法打开默认浏览器，请稍后重试。"}; }
    }
    internal sealed class Result { public bool opened;public String message; }
  }
  internal static class GemTool {
    internal const String Address="https://cn.homepage.example/tools/gem/";
    internal static PersonalWebsite.Result Open(Action<ProcessStartInfo> launch) {
      var info=new ProcessStartInfo(Address){UseShellExecute=true,Verb="open"};
      try { launch(info); return new PersonalWebsite.Result{opened=true,message="已请求在默认浏览器打开星石加工助手。"}; }
      catch (Exception) { return new PersonalWebsite.Result{opened=false,message="暂时无法打开默认浏览器，请稍后重试。"}; }
    }
  }
  internal static class MoonTool {
    internal const String Address="https://cn.homepage.example/tools/moon/";
    internal static PersonalWebsite.Result Open(Action<ProcessStartInfo> launch) {
      var info=new ProcessStartInfo(Address){UseShellExecute=true,Verb="open"};
      try { launch(info); return new PersonalWebsite.Result{opened=true,message="已请求在默认浏览器打开满月手帐。"}; }
      catch (Exception) { return new PersonalWebsite.Result{opened=false,message="暂时无法打开默认浏览器，请稍后重试。"}; }
    }
  }
}
