/*
 * Reading Name first passes this instance and ExecuteAddSharedResource to
 * Backend.Current.ExecuteOnce, then returns the subclass's ResourceName.
 */
namespace Bee.Core
{
    public abstract class SharedResource
    {
        protected abstract string ResourceName { get; }
        protected abstract void ExecuteAddSharedResource();

        public string Name
        {
            get
            {
                Backend.Current.ExecuteOnce(this, ExecuteAddSharedResource);
                return ResourceName;
            }
        }
    }
}
