/*
 * Names two generator kinds; Basic is 0 and Incremental is 1.
 */
namespace X3
{
    public enum GeneratorType
    {
        Basic,
        Incremental
    }
}
