/*
 * Declares a contract for reading a JSON file into an object of a reference type.
 */
namespace JsonIO
{
    public interface IJsonReader
    {
        T ReadJsonFile<T>(string filePath) where T : class;
    }
}
