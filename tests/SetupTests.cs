/*
 * Tests of the installer's jobs: /teste DIR started as a process and read back from its exit code
 * and log, and the Tela window driven on one UI thread (under Xvfb). A Python file server on
 * 127.0.0.1 serves parts made at test time: curto/ holds parts too short, downloads/ two parts of
 * the full TOTAL size; a closed port stands for a mirror that is down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The mirror and the UI thread shared by all tests, which run one at a time because they change
/// the process's working folder and SETUP_ESPELHOS.
/// </summary>
public sealed class Ambiente : IDisposable {
    public readonly string Raiz, Stubs, Curto, Cheio, Baixo, ShaServido;
    private readonly Process servidor;
    private Form ancora;

    public Ambiente() {
        Raiz = Path.Combine(Path.GetTempPath(), "setup_testes_" + Guid.NewGuid().ToString("N"));
        Stubs = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(Stubs, "stubs"))) Stubs = Path.GetDirectoryName(Stubs.TrimEnd('/'));
        Stubs = Path.Combine(Stubs, "stubs");
        Directory.CreateDirectory(Path.Combine(Raiz, "curto")); Directory.CreateDirectory(Path.Combine(Raiz, "downloads"));
        using (SHA256 s = SHA256.Create())
        using (CryptoStream c = new CryptoStream(Stream.Null, s, CryptoStreamMode.Write)) {
            foreach (string p in new[] { "trixlab3d-1.0.0.p1.bin", "trixlab3d-1.0.0.p2.bin" }) {
                File.WriteAllBytes(Path.Combine(Raiz, "curto", p), new byte[1000]);
                using (FileStream f = File.Create(Path.Combine(Raiz, "downloads", p))) f.SetLength(Prog.TOTAL / 2);
                using (FileStream f = File.OpenRead(Path.Combine(Raiz, "downloads", p))) f.CopyTo(c);
            }
            c.FlushFinalBlock();
            ShaServido = BitConverter.ToString(s.Hash).Replace("-", "").ToLowerInvariant();
        }
        int porta = Livre();
        Curto = "http://127.0.0.1:" + porta + "/curto/"; Cheio = "http://127.0.0.1:" + porta + "/downloads/"; Baixo = "http://127.0.0.1:" + Livre() + "/downloads/";
        servidor = Process.Start(new ProcessStartInfo("python3", "-m http.server " + porta + " --bind 127.0.0.1 --directory \"" + Raiz + "\"") { UseShellExecute = false });
        for (int i = 0; ; i++) {
            try { using (new TcpClient("127.0.0.1", porta)) break; } catch (SocketException) { if (i == 100) throw; Thread.Sleep(100); }
        }
        ManualResetEvent pronta = new ManualResetEvent(false);
        Thread ui = new Thread(delegate() { ancora = new Form(); IntPtr h = ancora.Handle; pronta.Set(); Application.Run(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA); ui.Start(); pronta.WaitOne();
    }

    /// <summary>
    /// A port that nothing listens on once it returns.
    /// </summary>
    private static int Livre() {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }

    /// <summary>
    /// Runs f on the UI thread and returns its value.
    /// </summary>
    public T Na<T>(Func<T> f) { return (T)ancora.Invoke(f); }

    /// <summary>
    /// Queues m on the UI thread without waiting, for calls that open a modal message box.
    /// </summary>
    public void Manda(MethodInvoker m) { ancora.BeginInvoke(m); }

    public void Dispose() {
        try { servidor.Kill(); } catch { }
        ancora.BeginInvoke((MethodInvoker)Application.ExitThread);
        try { Directory.Delete(Raiz, true); } catch { }
    }
}

[CollectionDefinition("setup")]
public class Colecao : ICollectionFixture<Ambiente> { }

[Collection("setup")]
public class Testes {
    private readonly Ambiente a;
    public Testes(Ambiente a) { this.a = a; }

    /// <summary>
    /// Runs setup.exe /teste in a new folder, with stubs/ as working folder, and returns its log.
    /// </summary>
    private string Teste(string espelhos, out int cod) {
        string pasta = Path.Combine(a.Raiz, Guid.NewGuid().ToString("N"));
        ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + typeof(Prog).Assembly.Location + "\" /teste \"" + pasta + "\"") { UseShellExecute = false, WorkingDirectory = a.Stubs };
        si.EnvironmentVariables["SETUP_ESPELHOS"] = espelhos;
        using (Process p = Process.Start(si)) { p.WaitForExit(); cod = p.ExitCode; }
        return File.ReadAllText(Path.Combine(pasta, "_teste.log"));
    }

    [Fact]
    public void Teste_baixa_do_primeiro_espelho_completo_e_acusa_o_sha_diferente() {
        int cod; string log = Teste(a.Baixo + ";" + a.Curto + ";" + a.Cheio, out cod);
        Assert.Equal("SHA DIFERENTE " + a.ShaServido, log);
        Assert.Equal(2, cod);
    }

    [Fact]
    public void Teste_sem_espelho_do_tamanho_certo_sai_com_1_e_o_erro_do_ultimo() {
        int cod; string log = Teste(a.Baixo + ";" + a.Curto, out cod);
        Assert.Equal("ERRO Não consegui baixar o TrixLab 3D. Confira a internet e tente de novo.\r\n(tamanho diferente)", log);
        Assert.Equal(1, cod);
    }

    /// <summary>
    /// Opens a Tela on the UI thread with the given working folder and mirrors.
    /// </summary>
    private Tela Abre(string pasta, string espelhos) {
        Environment.CurrentDirectory = pasta;
        Environment.SetEnvironmentVariable("SETUP_ESPELHOS", espelhos);
        return a.Na(delegate { Tela t = new Tela(); t.Show(); return t; });
    }

    private static T Campo<T>(Tela t, string nome) { return (T)typeof(Tela).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(t); }

    /// <summary>
    /// Waits up to two minutes for a message box, closes it and returns its text.
    /// </summary>
    private string Mensagem() {
        for (int i = 0; i < 1200; i++, Thread.Sleep(100)) {
            string s = a.Na(delegate {
                foreach (Form f in Application.OpenForms) {
                    if (f.GetType().Name != "MessageBoxForm") continue;
                    string m = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                    f.Close(); return m;
                }
                return null;
            });
            if (s != null) return s;
        }
        throw new TimeoutException("nenhuma mensagem");
    }

    /// <summary>
    /// {0} is a mirror that is down, {1} one with short parts, {2} one with the full size.
    /// </summary>
    [Theory]
    [InlineData(false, "{2}", "Este instalador precisa do Windows 10 atualizado ou do Windows 11 (64 bits).")]
    [InlineData(true, "{0};{1}", "Não consegui baixar o TrixLab 3D. Confira a internet e tente de novo.\r\n(tamanho diferente)")]
    [InlineData(true, "{1};{2}", "O download veio incompleto. Confira a internet e clique em Instalar de novo.")]
    public void Instalar_roda_no_fundo_avisa_a_falha_e_devolve_os_botoes(bool comTar, string espelhos, string aviso) {
        Tela t = Abre(comTar ? a.Stubs : a.Raiz, string.Format(espelhos, a.Baixo, a.Curto, a.Cheio));
        Button botao = Campo<Button>(t, "botao"), sair = Campo<Button>(t, "sair");
        Assert.False(a.Na(delegate { botao.PerformClick(); return botao.Enabled || sair.Enabled; }));
        Assert.Equal(aviso, Mensagem());
        Assert.True(a.Na(delegate { return botao.Enabled && sair.Enabled && !Campo<ProgressBar>(t, "barra").Visible && Campo<Label>(t, "estado").Text == "A instalação não terminou."; }));
        a.Na(delegate { t.Close(); return 0; });
    }

    [Fact]
    public void Instalar_recusa_com_o_TrixLab_aberto() {
        string exe = Path.Combine(a.Raiz, "trixlab3d");
        File.Copy("/bin/sleep", exe);
        using (Process p = Process.Start(exe, "120")) {
            try {
                Tela t = Abre(a.Stubs, a.Cheio);
                Button botao = Campo<Button>(t, "botao");
                a.Manda(botao.PerformClick);
                Assert.Equal("O TrixLab 3D está aberto. Feche o programa e clique em Instalar de novo.", Mensagem());
                Assert.True(a.Na(delegate { return botao.Enabled && !Campo<ProgressBar>(t, "barra").Visible; }));
                a.Na(delegate { t.Close(); return 0; });
            } finally { p.Kill(); }
        }
    }

    [Fact]
    public void Janela_nao_fecha_durante_a_instalacao_e_Cancelar_fecha_depois() {
        Tela t = Abre(a.Raiz, a.Cheio);
        Assert.True(a.Na(delegate { Campo<Button>(t, "botao").PerformClick(); t.Close(); return t.Visible && !t.IsDisposed; }));
        Mensagem();
        Assert.True(a.Na(delegate { Campo<Button>(t, "sair").PerformClick(); return t.IsDisposed; }));
    }
}
