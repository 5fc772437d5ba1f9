/*
 * Object type codes for the database layer; Stock, numbered 1, is the only value.
 */
namespace MyPriceServer.DB
{
    public enum ObjectType : int
    {
        Stock = 1
    }
}
