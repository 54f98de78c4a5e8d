// Test data: an empty old console; only its assembly name and company matter.
internal static class Program { static void Main() { } }
