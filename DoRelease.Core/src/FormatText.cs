/*
 * Shared UTF-8 encoding that writes no BOM and throws on invalid bytes.
 */
using System.Text;
namespace DoRelease.Core;
internal static class FormatText { internal static readonly UTF8Encoding StrictUtf8=new UTF8Encoding(false,true); }
