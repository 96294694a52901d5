namespace Flap
{
#if WINDOWS || XBOX
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            using (FlapGame game = new FlapGame())
            {
                game.Run();
            }
        }
    }
#endif
}
