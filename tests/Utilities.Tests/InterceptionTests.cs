/*
 * Runs classes marked with Log, and one with a refusing attribute, through a kernel whose
 * activation puts proxies in their place, and checks the log lines around each call. Start and
 * Stop lines nest two spaces per level of call depth, Stop carries the elapsed time unless Timed
 * is false, Args lists arguments with passwords masked, and exceptions are either logged and eaten
 * or let through.
 */
using System;
using System.Linq;
using System.Threading;
using Ninject;
using Ninject.Extensions.Interception;
using Ninject.Extensions.Interception.Attributes;
using Ninject.Extensions.Interception.Request;
using Utilities.Interfaces;
using Utilities.Logging;
using Xunit;

namespace Utilities.Tests
{
    public interface IWorker
    {
        int Add(int a, int b);
        int Outer();
        string Login(string user, string password);
        void Fail();
        void Swallow();
        void Warn();
    }

    public class Worker : IWorker
    {
        private readonly ILogManager _logManager;

        public Worker(ILogManager logManager)
        {
            _logManager = logManager;
        }

        /// <summary>
        /// Timed by default, so its Stop line ends with the elapsed time.
        /// </summary>
        [Log]
        public virtual int Add(int a, int b) => a + b;

        /// <summary>
        /// Calls Add on itself, and the inner Start and Stop lines show that this call is
        /// intercepted too.
        /// </summary>
        [Log(Timed = false)]
        public virtual int Outer() => Add(1, 2);

        [Log(Args = true, Timed = false)]
        public virtual string Login(string user, string password) => user;

        [Log]
        public virtual void Fail() => throw new InvalidOperationException("failed");

        /// <summary>
        /// EatException logs the exception at Error and returns normally.
        /// </summary>
        [Log(EatException = true, Timed = false)]
        public virtual void Swallow() => throw new InvalidOperationException("eaten");

        /// <summary>
        /// Level moves the Start and Stop lines to Warning; the method's own line is indented under
        /// them.
        /// </summary>
        [Log(Level = MessageLevel.Warning, Timed = false)]
        public virtual void Warn() => _logManager.WriteWarning("working");
    }

    public interface ITwice
    {
        int Twice(int value);
    }

    /// <summary>
    /// On the class, Log covers its methods; Doubler takes no ILogManager.
    /// </summary>
    [Log(Timed = false)]
    public class Doubler : ITwice
    {
        public virtual int Twice(int value) => 2 * value;
        public object Name => "doubler";
    }

    public class Quadrupler : Doubler
    {
        public override int Twice(int value) => 2 * base.Twice(value);
        /// <summary>
        /// Hides Doubler's Name; read through a Quadrupler reference on the proxy it must still
        /// give this value.
        /// </summary>
        public new virtual string Name => "quadrupler";
    }

    [Log]
    public class Sleeper
    {
        public virtual void Sleep(int milliseconds) => Thread.Sleep(milliseconds);
        public virtual void Fail() => throw new InvalidOperationException();
    }

    /// <summary>
    /// Refuses every call before it reaches the method, as a guard does.
    /// </summary>
    public class RefuseAttribute : InterceptAttribute
    {
        /// <summary>
        /// A new Refuser per request; it throws without calling Proceed, so the method never runs.
        /// </summary>
        public override IInterceptor CreateInterceptor(IProxyRequest request) => new Refuser();

        private class Refuser : IInterceptor
        {
            public void Intercept(IInvocation invocation) => throw new UnauthorizedAccessException();
        }
    }

    public class Guarded
    {
        [Refuse]
        public virtual void Open()
        {
        }
    }

    public class InterceptionTests
    {
        /// <summary>
        /// Each test gets a new instance and so its own kernel, and bindings or Rebind calls do not
        /// leak between tests.
        /// </summary>
        private readonly StandardKernel _kernel = TestEnvironment.CreateKernel();
        private readonly LogReader _log;

        public InterceptionTests()
        {
            _kernel.Bind<ILogInterceptor>().To<LogInterceptor>();
            _kernel.Bind<IWorker>().To<Worker>();
            _kernel.Bind<ITwice>().To<Doubler>();
            _log = new LogReader(_kernel.Get<ILogManager>());
        }

        [Fact]
        public void LoggedCalls_AreFramedByStartAndStopLines()
        {
            var result = _kernel.Get<IWorker>().Outer();

            Assert.Equal(3, result);
            var lines = _log.Lines;
            // Add's lines carry two more spaces than Outer's, meaning Depth was one higher while
            // Add ran.
            Assert.Equal(new[] { "Debug   Start Worker.Outer", "Debug     Start Worker.Add" }, lines.Take(2));
            Assert.StartsWith("Debug     Stop Worker.Add 00:00:", lines[2]);
            Assert.Equal(new[] { "Debug   Stop Worker.Outer" }, lines.Skip(3));
        }

        [Fact]
        public void Args_AreWrittenWithPasswordsHidden()
        {
            _kernel.Get<IWorker>().Login("bob", "secret");

            // Names are padded to a column, and the password value is written as five x's.
            Assert.Equal(new[] { "Debug   Start Worker.Login", "Debug     Arg user       : bob", "Debug     Arg password   : xxxxx", "Debug   Stop Worker.Login" }, _log.Lines);
        }

        [Fact]
        public void Exceptions_AreEatenOrLetOut()
        {
            var worker = _kernel.Get<IWorker>();

            worker.Swallow();
            // Lines are taken before Fail, so the last one here belongs to Swallow.
            var lines = _log.Lines;
            Assert.Throws<InvalidOperationException>(() => worker.Fail());

            Assert.Equal(new[] { "Debug   Start Worker.Swallow", "Error     Error Worker.Swallow" }, lines.Take(2));
            Assert.StartsWith("Error     System.InvalidOperationException: eaten", lines[2]);
            Assert.Equal("Debug   Stop Worker.Swallow", lines.Last());
            // Fail lets the exception out, and no Stop line follows its Start.
            Assert.Equal("Debug   Start Worker.Fail", _log.Lines.Last());
        }

        [Fact]
        public void Level_RoutesTheLines()
        {
            _kernel.Get<IWorker>().Warn();

            Assert.Equal(new[] { "Warning Start Worker.Warn", "Warning   working", "Warning Stop Worker.Warn" }, _log.Lines);
        }

        [Fact]
        public void AClassWithoutALogManager_GetsTheKernelsInterceptor()
        {
            Assert.Equal(8, _kernel.Get<ITwice>().Twice(4));

            Assert.Equal(new[] { "Debug   Start Doubler.Twice", "Debug   Stop Doubler.Twice" }, _log.Lines);
        }

        [Fact]
        public void ASharedInterceptor_TimesAndClosesEachCallOnItsOwn()
        {
            // One interceptor serves every call, so the last short Sleep must show its own time,
            // not one begun by the 300 ms call or left open by the failed one.
            _kernel.Rebind<ILogInterceptor>().To<LogInterceptor>().InSingletonScope();
            var sleeper = _kernel.Get<Sleeper>();

            sleeper.Sleep(300);
            Assert.Throws<InvalidOperationException>(() => sleeper.Fail());
            sleeper.Sleep(0);

            // 00:00:00.0 means under 0.1 seconds, so the 300 ms call's time did not carry over.
            Assert.StartsWith("Debug   Stop Sleeper.Sleep 00:00:00.0", _log.Lines.Last());
        }

        [Fact]
        public void ADerivedClass_IsProxiedWithItsOwnMembers()
        {
            _kernel.Bind<Doubler>().To<Quadrupler>();

            // Asked for as Doubler, the Quadrupler's override runs: 4 doubled and doubled again is
            // 16.
            Assert.Equal(16, _kernel.Get<Doubler>().Twice(4));
            Assert.Equal("quadrupler", _kernel.Get<Quadrupler>().Name);
        }

        [Fact]
        public void AnInterceptorThatThrows_StillGuardsTheNextCall()
        {
            var guarded = _kernel.Get<Guarded>();

            // The second call throws too, so an interceptor that threw does not let later calls go
            // straight through.
            Assert.Throws<UnauthorizedAccessException>(() => guarded.Open());
            Assert.Throws<UnauthorizedAccessException>(() => guarded.Open());
        }
    }
}
