/*
 * Deserializes a JSON string into a type T that the caller chooses.
 */
namespace CloudStorageService
{
	public interface ISerializerExternal
    {
        T DeserializeJSON<T>(string jsonString);
    }
}
