/*
 * An engine's workspace: variables are read with evalin and set with assignin on 'base', through
 * the engine's own function calls.
 */
using System.Threading;

namespace MathWorks.MATLAB.Engine
{
    public class MATLABWorkspace
    {
        private readonly MATLABEngine _engine;

        internal MATLABWorkspace(MATLABEngine engine)
        {
            _engine = engine;
        }

        public object this[string name]
        {
            get => _engine.FevalAsync("evalin", 1, null, null, CancellationToken.None, "base", name)
                .GetAwaiter().GetResult()[0];
            set => _engine.FevalAsync("assignin", 0, null, null, CancellationToken.None, "base", name, value)
                .GetAwaiter().GetResult();
        }
    }
}
