/*
 * Contract for exporters: DrawFile takes one parameters object and returns one object.
 */
namespace HTMLShot
{
    public interface IExporter
    {
        object DrawFile(object parameters);
    }
}
