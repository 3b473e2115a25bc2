unit greeting;

interface

function Greet(name: string): string;

implementation

function Greet(name: string): string;
begin
    Greet := 'Hello, ' + name + ', from a Pascal unit';
end;

end.
