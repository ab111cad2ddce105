/*
 * Downloads a package split into two parts from the first mirror that delivers the full expected
 * size, checks its SHA-256 against a fixed hash, and unpacks it with the tar.exe in the Windows
 * system folder into a per-user folder. Prog holds the constants, the download and hash helpers
 * and the entry point. The entry point either opens the Tela window or, given "/teste" and a
 * folder, runs the same download, check and extract path without a window and writes a log. Tela
 * runs the install on a background thread and posts every UI change back through BeginInvoke. Its
 * rodando and pronto flags decide whether the window may close and what the main button does.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Prog {
    public const string NOME = "TrixLab 3D";
    public const string VERSAO = "1.0.0";
    /// <summary>
    /// The key is opened under HKCU, so no admin rights are needed; the uninstall script repeats
    /// this path as literal text, so both must change together.
    /// </summary>
    public const string CHAVE = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TrixLab3D";
    public const string SHA = "e7cd799fd2f535a53841c19ad75e9c65c857aecfd78f471e2eaff91e8f6ba242";
    /// <summary>
    /// Combined byte count of all parts, used by Baixar both as the progress denominator and as its
    /// success test.
    /// </summary>
    public const long TOTAL = 136711208L;
    private static readonly string[] BASES = new string[] { "https://downloads.example/downloads/", "https://mirror.example/downloads/" };
    private static readonly string[] PARTES = new string[] { "trixlab3d-1.0.0.p1.bin", "trixlab3d-1.0.0.p2.bin" };

    /// <summary>
    /// Under the user's local application data, so it is writable without elevation; the path is
    /// rebuilt on every read.
    /// </summary>
    public static string Pasta {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TrixLab 3D"); }
    }

    public delegate void Avisa(int pct);

    /// <summary>
    /// Tries each base in order, downloading all parts into one file, and returns at the first base
    /// whose total size matches; otherwise it throws. SETUP_ESPELHOS, where set, lists the bases
    /// separated by ';' in place of BASES.
    /// </summary>
    public static void Baixar(string destino, Avisa avisa) {
        // Sets the protocol for the whole process, not just these requests.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Exception erro = null;
        string espelhos = Environment.GetEnvironmentVariable("SETUP_ESPELHOS");
        foreach (string b in espelhos != null ? espelhos.Split(';') : BASES) {
            try {
                long baixado = 0;
                // FileMode.Create truncates, so each mirror starts from an empty file instead of
                // appending to a failed attempt's bytes.
                using (FileStream arq = new FileStream(destino, FileMode.Create, FileAccess.Write)) {
                    foreach (string p in PARTES) {
                        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(b + p);
                        r.UserAgent = "TrixLab3D-Setup/" + VERSAO;
                        // Timeout limits waiting for the response; ReadWriteTimeout limits each
                        // individual read.
                        r.Timeout = 30000;
                        r.ReadWriteTimeout = 60000;
                        using (WebResponse resp = r.GetResponse())
                        using (Stream fluxo = resp.GetResponseStream()) {
                            byte[] buf = new byte[131072];
                            int n;
                            while ((n = fluxo.Read(buf, 0, buf.Length)) > 0) {
                                arq.Write(buf, 0, n);
                                baixado += n;
                                // Long arithmetic is needed because TOTAL*100 exceeds int range;
                                // after 68355604 bytes, 68355604*100/136711208 gives 50. It fires
                                // once per chunk, so the same value repeats.
                                if (avisa != null) avisa((int)(baixado * 100 / TOTAL));
                            }
                        }
                    }
                }
                // A short or oversized download is treated like an exception and the next base is
                // tried.
                if (baixado == TOTAL) return;
                erro = new Exception("tamanho diferente");
            } catch (Exception e) { erro = e; }
        }
        // Only the last base's error text is shown.
        throw new Exception("Não consegui baixar o TrixLab 3D. Confira a internet e tente de novo.\r\n(" + (erro == null ? "" : erro.Message) + ")");
    }

    /// <summary>
    /// Lowercase hex without dashes, so it matches SHA by plain string equality.
    /// </summary>
    public static string Sha(string arq) {
        using (SHA256 s = SHA256.Create())
        using (FileStream f = File.OpenRead(arq)) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    [STAThread]
    private static int Main(string[] a) {
        // The process exit code comes from Teste in this mode; the window path always returns 0.
        if (a.Length == 2 && a[0] == "/teste") return Teste(a[1]);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Tela());
        return 0;
    }

    /// <summary>
    /// Returns 2 on hash mismatch, 1 on any exception, otherwise tar's exit code; each outcome
    /// writes one line to _teste.log in the given folder.
    /// </summary>
    private static int Teste(string pasta) {
        string log = Path.Combine(pasta, "_teste.log");
        Directory.CreateDirectory(pasta);
        try {
            string arq = Path.Combine(pasta, "_pacote.tar.xz");
            Baixar(arq, null);
            string sha = Sha(arq);
            if (sha != SHA) { File.WriteAllText(log, "SHA DIFERENTE " + sha); return 2; }
            string app = Path.Combine(pasta, "app");
            Directory.CreateDirectory(app);
            ProcessStartInfo si = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe"), "-xf \"" + arq + "\" -C \"" + app + "\"");
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            int cod;
            using (Process p = Process.Start(si)) { p.WaitForExit(); cod = p.ExitCode; }
            File.Delete(arq);
            // Records whether the executable appeared and how many files were extracted, even if
            // tar failed.
            File.WriteAllText(log, "OK sha=" + sha + " tar=" + cod + " exe=" + File.Exists(Path.Combine(app, "trixlab3d.exe")) + " arquivos=" + Directory.GetFiles(app, "*", SearchOption.AllDirectories).Length);
            return cod;
        }
        catch (Exception e) { File.WriteAllText(log, "ERRO " + e.Message); return 1; }
    }
}

/// <summary>
/// The installer window; the main button first starts the install and, once pronto is set, finishes
/// it.
/// </summary>
internal class Tela : Form {
    private Label titulo, texto, estado;
    private ProgressBar barra;
    private Button botao, sair;
    private CheckBox abrir;
    /// <summary>
    /// rodando is true while the worker thread runs; pronto becomes true only after a successful
    /// install.
    /// </summary>
    private bool pronto, rodando;

    public Tela() {
        Text = "Instalador do TrixLab 3D";
        ClientSize = new Size(520, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10);
        // If the icon can't be extracted, the window keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        titulo = new Label { Text = "TrixLab 3D 1.0.0", Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.FromArgb(0, 71, 171), Location = new Point(24, 20), AutoSize = true };
        texto = new Label { Text = "Fatiador para impressoras 3D de várias marcas, integrado à gestão da sua loja.\r\n\r\nSerá instalado em:\r\n" + Prog.Pasta + "\r\n\r\nO instalador baixa cerca de 130 MB. Não precisa de senha de administrador.", Location = new Point(26, 66), Size = new Size(470, 120) };
        barra = new ProgressBar { Location = new Point(26, 192), Size = new Size(468, 18), Visible = false };
        estado = new Label { Text = "", Location = new Point(26, 214), Size = new Size(468, 22), ForeColor = Color.FromArgb(90, 90, 90) };
        abrir = new CheckBox { Text = "Abrir o TrixLab 3D ao terminar", Checked = true, Location = new Point(28, 252), AutoSize = true };
        botao = new Button { Text = "Instalar", Location = new Point(384, 246), Size = new Size(110, 34), BackColor = Color.FromArgb(0, 71, 171), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        sair = new Button { Text = "Cancelar", Location = new Point(268, 246), Size = new Size(110, 34), FlatStyle = FlatStyle.Flat };
        botao.Click += delegate { Clicou(); };
        sair.Click += delegate { Close(); };
        Controls.AddRange(new Control[] { titulo, texto, barra, estado, abrir, botao, sair });
        // Blocks every close, including the title-bar button, while the worker runs.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (rodando) e.Cancel = true; };
    }

    /// <summary>
    /// Before install it starts the worker; after install it optionally launches the app, ignoring
    /// launch failures, and closes.
    /// </summary>
    private void Clicou() {
        if (pronto) {
            if (abrir.Checked) {
                try { Process.Start(new ProcessStartInfo(Path.Combine(Prog.Pasta, "trixlab3d.exe")) { WorkingDirectory = Prog.Pasta }); }
                catch { }
            }
            Close(); return;
        }
        // The loop only tests whether any such process exists: the first one found shows the
        // message and returns.
        foreach (Process p in Process.GetProcessesByName("trixlab3d")) { MessageBox.Show(this, "O TrixLab 3D está aberto. Feche o programa e clique em Instalar de novo.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        rodando = true;
        botao.Enabled = false; sair.Enabled = false; barra.Visible = true;
        (new Thread(Instalar) { IsBackground = true }).Start();
    }

    /// <summary>
    /// Safe to call from the worker because BeginInvoke queues the update and returns without
    /// waiting; a negative pct switches to marquee and other values are clamped to 0–100.
    /// </summary>
    private void Diz(string s, int pct) {
        BeginInvoke((MethodInvoker)delegate {
            estado.Text = s;
            if (pct < 0) barra.Style = ProgressBarStyle.Marquee;
            else { barra.Style = ProgressBarStyle.Continuous; barra.Value = Math.Max(0, Math.Min(100, pct)); }
        });
    }

    /// <summary>
    /// Runs on the background thread; a failure in any step lands in the single catch, which
    /// deletes the temp file and restores the buttons.
    /// </summary>
    private void Instalar() {
        string tmp = Path.Combine(Path.GetTempPath(), "trixlab3d_pacote.tar.xz");
        try {
            string tar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
            // Extraction depends on this system tar, so its absence stops the install before
            // downloading.
            if (!File.Exists(tar)) throw new Exception("Este instalador precisa do Windows 10 atualizado ou do Windows 11 (64 bits).");
            Diz("Baixando o TrixLab 3D…", 0);
            Prog.Baixar(tmp, delegate(int pct) { Diz("Baixando o TrixLab 3D… " + pct + "%", pct); });
            Diz("Conferindo o download…", 100);
            if (Prog.Sha(tmp) != Prog.SHA) throw new Exception("O download veio incompleto. Confira a internet e clique em Instalar de novo.");
            Directory.CreateDirectory(Prog.Pasta);
            Diz("Instalando… isso leva de um a três minutos.", -1);
            ProcessStartInfo si = new ProcessStartInfo(tar, "-xf \"" + tmp + "\" -C \"" + Prog.Pasta + "\"");
            si.UseShellExecute = false;
            si.CreateNoWindow = true;
            si.RedirectStandardError = true;
            int cod; string erro;
            // Reading stderr to the end before WaitForExit keeps tar from blocking on a full pipe
            // buffer.
            using (Process p = Process.Start(si)) { erro = p.StandardError.ReadToEnd(); p.WaitForExit(); cod = p.ExitCode; }
            // A zero exit code alone is not accepted; the executable must also exist.
            if (cod != 0 || !File.Exists(Path.Combine(Prog.Pasta, "trixlab3d.exe"))) throw new Exception("Não consegui copiar os arquivos.\r\n" + (erro.Length > 300 ? erro.Substring(0, 300) : erro));
            Diz("Criando os atalhos…", 100);
            string exe = Path.Combine(Prog.Pasta, "trixlab3d.exe");
            string area = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TrixLab 3D.lnk");
            string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TrixLab 3D.lnk");
            Atalho(area, exe); Atalho(menu, exe);
            string desin = Path.Combine(Prog.Pasta, "desinstalar.cmd");
            // The script kills the app, removes the shortcuts and registry key, then leaves the
            // install folder as current directory and starts a detached cmd that waits two seconds
            // before deleting the folder, script included. It is written without a BOM so cmd
            // reads the first line correctly, with code page 65001 for non-ASCII paths.
            File.WriteAllText(desin, "@echo off\r\nchcp 65001 >nul\r\ntaskkill /im trixlab3d.exe /f >nul 2>&1\r\ndel \"" + area + "\" >nul 2>&1\r\ndel \"" + menu + "\" >nul 2>&1\r\nreg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\TrixLab3D\" /f >nul 2>&1\r\ncd /d \"%TEMP%\"\r\nstart \"\" /b cmd /c \"timeout /t 2 >nul & rmdir /s /q \"" + Prog.Pasta + "\"\"\r\n", new UTF8Encoding(false));
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Prog.CHAVE)) {
                k.SetValue("DisplayName", Prog.NOME);
                k.SetValue("DisplayVersion", Prog.VERSAO);
                k.SetValue("Publisher", "Prinerio");
                k.SetValue("InstallLocation", Prog.Pasta);
                k.SetValue("DisplayIcon", exe);
                // cmd /c strips the outer quote pair, leaving the script path quoted so spaces
                // survive.
                k.SetValue("UninstallString", "cmd.exe /c \"\"" + desin + "\"\"");
                // The two DWORD flags of 1 hide Modify and Repair in the installed-programs list.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            try { File.Delete(tmp); } catch { }
            BeginInvoke((MethodInvoker)delegate {
                rodando = false; pronto = true;
                barra.Style = ProgressBarStyle.Continuous; barra.Value = 100;
                estado.Text = "Instalado. O atalho está na Área de Trabalho e no Menu Iniciar.";
                botao.Text = "Concluir"; botao.Enabled = true;
            });
        }
        catch (Exception e) {
            try { File.Delete(tmp); } catch { }
            BeginInvoke((MethodInvoker)delegate { rodando = false; barra.Visible = false; estado.Text = "A instalação não terminou."; botao.Enabled = true; sair.Enabled = true; MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); });
        }
    }

    /// <summary>
    /// Creates a .lnk through late-bound COM calls to WScript.Shell; any failure is swallowed, so
    /// the install still completes without that shortcut.
    /// </summary>
    private static void Atalho(string lnk, string exe) {
        try {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(exe) });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "TrixLab 3D" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        } catch { }
    }
}
