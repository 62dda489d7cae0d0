// Calls techdb.Startup through edge-js: node call.js Method '{json}' [Method '{json}' ...], one after another in one process.
const path = require('path');
const edge = require('edge-js');
const dll = process.env.TECHDB_DLL || path.join(__dirname, '../bin/Debug/net48/techdb.dll');
const argv = process.argv.slice(2);

(async () => {
  for (let i = 0; i < argv.length; i += 2) {
    const method = argv[i];
    try {
      const f = edge.func({ assemblyFile: dll, typeName: 'techdb.Startup', methodName: method });
      const result = await new Promise((resolve, reject) => f(JSON.parse(argv[i + 1] || '{}'), (e, r) => (e ? reject(e) : resolve(r))));
      console.log(method + ': ' + JSON.stringify(result));
    } catch (e) {
      console.log(method + ' error: ' + ((e && e.message) || e));
      process.exitCode = 1;
    }
  }
})();
