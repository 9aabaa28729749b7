/* Stand-in for the native OafIpc plug-in: written in its own issue. */
int oafipc_placeholder;
