/*
 * Generic pool contract: Rent takes a minimum length, and Return hands the array back.
 */
namespace Newtonsoft.Json
{
    

    
    public interface IArrayPool<T>
    {
        
        T[] Rent(int minimumLength);

        void Return(T[] array);
    }
}
