program hello;

uses greeting;

begin
    writeln(Greet('MSBuild'));
end.
