/*
 * Imitates CEF's process message, list and binary value types in memory, and a script context
 * whose scripts Jint evaluates while it holds a lock on the engine.
 */
using System;
using System.Collections.Generic;
using Jint;
using Jint.Native;

namespace Xilium.CefGlue
{
    public sealed class CefProcessMessage
    {
        private CefProcessMessage(string name)
        {
            Name = name;
        }

        public static CefProcessMessage Create(string name)
        {
            return new CefProcessMessage(name);
        }

        public string Name { get; }

        public CefListValue Arguments { get; } = new CefListValue();
    }

    public sealed class CefListValue
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        internal CefListValue()
        {
        }

        public void SetString(int index, string value)
        {
            values[index] = value;
        }

        public string GetString(int index)
        {
            return values.GetValueOrDefault(index) as string;
        }

        public void SetBinary(int index, CefBinaryValue value)
        {
            values[index] = value;
        }

        public CefBinaryValue GetBinary(int index)
        {
            return values.GetValueOrDefault(index) as CefBinaryValue;
        }
    }

    public sealed class CefBinaryValue
    {
        private readonly byte[] data;

        private CefBinaryValue(byte[] data)
        {
            this.data = data;
        }

        public static CefBinaryValue Create(byte[] data)
        {
            return new CefBinaryValue((byte[])data.Clone());
        }

        public long Size
        {
            get { return data.Length; }
        }

        /// <summary>
        /// Copies from dataOffset into the start of buffer; returns the number of bytes copied.
        /// </summary>
        public long GetData(byte[] buffer, long bufferSize, long dataOffset)
        {
            var count = Math.Min(bufferSize, data.Length - dataOffset);
            Array.Copy(data, dataOffset, buffer, 0, count);
            return count;
        }
    }

    /// <summary>
    /// A page's script context; scripts run in Jint, one at a time.
    /// </summary>
    public sealed class CefV8Context
    {
        private readonly CefBrowser browser;
        private readonly Engine engine;

        internal CefV8Context(CefBrowser browser, Engine engine)
        {
            this.browser = browser;
            this.engine = engine;
        }

        public CefBrowser GetBrowser()
        {
            return browser;
        }

        public bool TryEval(string code, string scriptUrl, int startLine, out CefV8Value returnValue, out CefV8Exception exception)
        {
            try
            {
                lock (engine)
                {
                    // startLine is ignored in this stub, and the exception it returns carries no
                    // details; CEF uses startLine as the script's first line number when it
                    // reports errors.
                    returnValue = new CefV8Value(engine.Evaluate(code, scriptUrl ?? string.Empty));
                }
                exception = null;
                return true;
            }
            catch (Exception)
            {
                returnValue = null;
                exception = new CefV8Exception();
                return false;
            }
        }
    }

    public sealed class CefV8Value
    {
        private readonly JsValue value;

        internal CefV8Value(JsValue value)
        {
            this.value = value;
        }

        /// <summary>
        /// Empty unless the value is a string.
        /// </summary>
        public string GetStringValue()
        {
            return value.IsString() ? value.AsString() : string.Empty;
        }
    }

    public sealed class CefV8Exception
    {
    }
}
