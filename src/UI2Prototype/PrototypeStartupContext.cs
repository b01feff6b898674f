// This context keeps the splash as MainForm until the host hands off its startup surface.
namespace Bribetro.UI2Prototype {
  using System;
  using System.Drawing;
  using System.Windows.Forms;
  using Bribetro.LostArkManager.Startup;
  sealed class PrototypeStartupContext:ApplicationContext {
    const string SplashTitle="BRIBETRO LOST ARK Manager";
    /// <summary>
    /// handedOff and cancelled only ever go from false to true. Once either is set, Handoff does
    /// nothing.
    /// </summary>
    readonly EvidenceLog log;readonly SplashForm splash;PrototypeHost host;bool handedOff,cancelled;
    internal PrototypeStartupContext(String root,EvidenceLog log,bool development,bool simulateFailure,bool offlineTest,bool autoTest) {
      this.log=log;
      splash=new SplashForm{Text=SplashTitle};
      if (autoTest&&development) splash.ShowInTaskbar=true;
      splash.SetStatus("正在准备界面…");
      MainForm=splash;
      splash.Shown+=(sender,args) => {
        log.Write("splashShown",new{width=splash.Width,height=splash.Height,dpi=splash.ActualDpi});
        // Queues host creation on the UI thread, so it runs after the Shown handler returns.
        splash.BeginInvoke(new Action(() => {
          if (cancelled||splash.IsDisposed) return;
          try {
            host=new PrototypeHost(root,log,development,simulateFailure,offlineTest,autoTest);
            host.StartupSurfaceAvailable+=Handoff;
            // If the host closes before handoff, closing the splash, which is still MainForm, ends
            // the application loop.
            host.FormClosed+=(_,__) => {if(!handedOff&&!cancelled){cancelled=true;if(!splash.IsDisposed)splash.Close();}};
            var work=splash.StartupWorkingArea;host.StartPosition=FormStartPosition.Manual;host.Location=new Point(work.Left,work.Top);
            // Reading Handle creates the host window before Show. If TryCloak returns false,
            // startup fails through the host and Show is skipped.
            if(!SplashWindowEffects.TryCloak(host.Handle,true)){host.FailStartup("无法隐藏初始化中的窗口。请关闭程序后重试。");return;}
            log.Write("startupHostCloaked",new{});
            host.Show();
          } catch (Exception e) {
            log.Write("startupFailed",new{error=e.ToString()});
            if (cancelled) return;
            // Once the host exists, it reports the failure. Otherwise a message box appears on the
            // splash, and closing the splash ends the run.
            if (host!=null&&!host.IsDisposed) host.FailStartup(e.Message);
            else { MessageBox.Show(splash,"界面启动失败，未执行任何 Manager 操作。\r\n\r\n"+e.Message,splash.Text,MessageBoxButtons.OK,MessageBoxIcon.Error); splash.Close(); }
          }
        }));
      };
      // If the splash cannot be shown, the context is disposed and the exception propagates.
      try { splash.Show(); } catch { base.Dispose(); throw; }
    }
    void Handoff(bool pageReady) {
      if (cancelled||handedOff||splash.IsDisposed||host==null||host.IsDisposed) return;
      // MainForm switches to the host before the splash closes, so closing the splash no longer
      // ends the application loop.
      handedOff=true;MainForm=host;host.RevealStartupWindow();
      log.Write("splashHandoff",new{pageReady,surface=pageReady?"webHome":"nativeError",meaning=pageReady?"page readiness conditions met; actual presentation requires observation":"terminal failure handed off to native error surface; page is not ready"});
      splash.Close();
      SplashCharacterArt.Dispose();
    }
    protected override void OnMainFormClosed(Object sender,EventArgs e) {
      // Closing the splash before handoff counts as a user cancel, so host startup is stopped.
      if (!handedOff) { cancelled=true;if(host!=null) host.CancelStartup();log.Write("startupCancelled",new{hostCreated=host!=null}); }
      base.OnMainFormClosed(sender,e);
    }
    protected override void Dispose(bool disposing) {
      if (disposing) {
        cancelled=true;
        if (host!=null) { host.StartupSurfaceAvailable-=Handoff;host.Dispose(); }
        if (splash!=null) splash.Dispose();SplashCharacterArt.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
