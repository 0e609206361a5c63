/* Stand-in for WebView2Loader.dll: an empty shared library, since the WebView2 stand-in needs no loader. */
