/*
 * Carries the single IP address string from a lookup response.
 */
namespace NorvaDex.App.Models;

public record WhereAmIResponse(string Ip);
