namespace Cyverex.ServiceManager.Common.Contracts.Extensions;


public static class MathExtension
{
    /// <summary>
    /// This function gets a fibinacci number depending on the value. The higher the value the longer the calculation. 
    /// </summary>
    /// <param name="n">A number in the fibonacci series</param>
    public static int GetFibonacciNumber(this int n)
    {
        int a = 0;
        int b = 1;
        // Returns n itself for n ≤ 1, so 0→0, 1→1 and 2→1; negative n comes back unchanged. Values
        // above 46 overflow int.
        int fibonacci = n;
        for (int i = 2; i <= n; i++)
        {
            fibonacci = a + b;
            a = b;
            b = fibonacci;
        }

        return fibonacci;
    }
}
