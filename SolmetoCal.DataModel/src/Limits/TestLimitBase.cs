/*
 * Abstract base that gives each limit class an Id that only derived types can set.
 */
namespace SolmetoCal.DataModel.Limits
{
    public abstract class TestLimitBase
    {
        public string Id { get; protected set; }

        protected TestLimitBase()
        {
        }
    }
}
