// Stand-in for an Adobe application with the com.zalbevan.cep panel running in it: takes the
// application's process name, serves the panel's HTTP endpoint on a free port of localhost, writes
// that port to PORT_FILE, and answers each POST with the result of its body run as JavaScript.
// Usage: node stubs/cep-panel.js PORT_FILE PROCESS_NAME
'use strict';
const fs = require('fs');
const http = require('http');
const path = require('path');
const vm = require('vm');

const [portFile, processName] = process.argv.slice(2);
if (!portFile || !processName) {
  console.error('usage: node stubs/cep-panel.js PORT_FILE PROCESS_NAME');
  process.exit(2);
}
process.title = processName;

// One context for all scripts, as an application keeps its script engine's state between calls.
const context = vm.createContext({});
const server = http.createServer((request, response) => {
  let script = '';
  request.setEncoding('utf8');
  request.on('data', (chunk) => { script += chunk; });
  request.on('end', () => {
    let result;
    try {
      result = String(vm.runInContext(script, context));
    } catch (error) {
      result = error.message;
    }
    response.end(result);
  });
});

server.listen(0, '127.0.0.1', () => {
  const port = server.address().port;
  fs.mkdirSync(path.dirname(portFile), { recursive: true });
  fs.writeFileSync(portFile, String(port));
  console.log(`${processName}: panel listening on port ${port}, written to ${portFile}`);
});
